/*
 * Registers the shared kernel's services with ABP in two passes. The pre-configure pass hooks
 * service registration, so a type with a CacheResponse method gets CachedResponseInterceptor. The
 * configure pass adds that interceptor, the hybrid cache, a fallback localizer, a keyed retry
 * policy and an extra OpenIddict grant. It then replaces ABP's identity, session, error and
 * repository services with its own.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using OBSAVIK.Account.Web.ExtensionGrants;
using OBSAVIK.AspNetCore.ExceptionHandling;
using OBSAVIK.Caches;
using OBSAVIK.Contracts.Identity;
using OBSAVIK.Identity.Domain;
using OBSAVIK.Identity.EntityFrameworkCore;
using OpenIddict.Server;
using Polly;
using Volo.Abp.AspNetCore.ExceptionHandling;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.BlobStoring;
using Volo.Abp.Caching;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;
using Volo.Abp.Identity.Session;
using Volo.Abp.Modularity;
using Volo.Abp.OpenIddict;
using Volo.Abp.OpenIddict.ExtensionGrantTypes;

namespace OBSAVIK;

/// <summary>
/// The shared kernel's ABP module: registers its interceptor, services, retry policy and token grant,
/// and puts its identity, session and exception classes in place of ABP's.
/// </summary>
[DependsOn(
    typeof(AbpAspNetCoreMvcModule),
    typeof(AbpCachingModule),
    typeof(AbpBlobStoringModule),
    typeof(AbpIdentityEntityFrameworkCoreModule),
    typeof(AbpOpenIddictAspNetCoreModule))]
public class OBSAVIKSharedKernelModule : AbpModule
{
    /// <summary>
    /// Under this policy, a call that keeps failing with DbUpdateConcurrencyException runs four
    /// times in all, one try and three retries, before the exception escapes.
    /// </summary>
    public const string UowRetryPolicyKey = "OBSAVIKUowRetryPolicy";

    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // The hook is set up before ConfigureServices so it sees the services that modules
        // register there.
        context.Services.OnRegistered(registration =>
        {
            // GetMethods() with no binding flags lists public methods only, so the attribute on a
            // non-public method adds no interceptor.
            if (registration.ImplementationType.GetMethods().Any(method => method.IsDefined(typeof(CacheResponseAttribute), true)))
            {
                registration.Interceptors.TryAdd<CachedResponseInterceptor>();
            }
        });
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddTransient<CachedResponseInterceptor>();
        services.AddHybridCache();
        // TryAdd keeps any IStringLocalizer registered earlier; otherwise resources are looked up
        // under this module's type.
        services.TryAddTransient<IStringLocalizer>(provider =>
            provider.GetRequiredService<IStringLocalizerFactory>().Create(typeof(OBSAVIKSharedKernelModule)));

        // A request that meets a concurrency conflict is run again, three times at most.
        services.AddKeyedSingleton(UowRetryPolicyKey, Policy.Handle<DbUpdateConcurrencyException>().RetryAsync(3));

        // Replace swaps the first registration of each service type, so ABP's originals must
        // already be registered; DependsOn makes those modules' ConfigureServices run first.
        services.Replace(ServiceDescriptor.Scoped<IdentityUserManager, ExtendedIdentityUserManager>());
        services.Replace(ServiceDescriptor.Transient<IdentitySessionManager, CustomIdentitySessionManager>());
        services.Replace(ServiceDescriptor.Transient<IdentitySessionChecker, CustomIdentitySessionChecker>());
        services.Replace(ServiceDescriptor.Transient<IExceptionToErrorInfoConverter, OBSAVIKExceptionToErrorInfoConverter>());
        services.Replace(ServiceDescriptor.Transient<IOrganizationUnitRepository, ExtendedEfCoreOrganizationUnitRepository>());
        services.Replace(ServiceDescriptor.Transient<IExtendedOrganizationUnitRepository, ExtendedEfCoreOrganizationUnitRepository>());
        services.Replace(ServiceDescriptor.Transient<IIdentityUserRepository, ExtendedEfCoreIdentityUserRepository>());
        services.Replace(ServiceDescriptor.Transient<IExtendedIdentityUserRepository, ExtendedEfCoreIdentityUserRepository>());

        // OpenIddict rejects a grant type that is missing from its server options as unsupported,
        // so the name goes there as well as into ABP's grant handler map.
        Configure<AbpOpenIddictExtensionGrantsOptions>(options =>
            options.Grants.Add(OBSAVIKOptimizedPasswordTokenGrantType.GrantTypeName, new OBSAVIKOptimizedPasswordTokenGrantType()));
        Configure<OpenIddictServerOptions>(options => options.GrantTypes.Add(OBSAVIKOptimizedPasswordTokenGrantType.GrantTypeName));
    }
}
