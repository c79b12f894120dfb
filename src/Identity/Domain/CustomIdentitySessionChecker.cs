/*
 * Wraps the framework's identity session check with a configuration switch. When the configured
 * flag turns session checking off, every session id is accepted; otherwise the call goes to the
 * base check. The override without a token routes into a cancellable overload.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using OBSAVIK.Constants;
using Volo.Abp.AspNetCore.WebClientInfo;
using Volo.Abp.Caching;
using Volo.Abp.Identity;
using Volo.Abp.Identity.Session;
using Volo.Abp.Security.Claims;
using Volo.Abp.Timing;

namespace OBSAVIK.Identity.Domain;

public class CustomIdentitySessionChecker(
    IOptions<AbpClaimsPrincipalFactoryOptions> abpClaimsPrincipalFactoryOption,
    IdentitySessionManager identitySessionManager,
    IDistributedCache<IdentitySessionCacheItem> cache,
    IClock clock,
    IWebClientInfoProvider webClientInfoProvider,
    IOptions<IdentitySessionCheckerOptions> options,
    IConfiguration configuration)
    : IdentitySessionChecker(
        abpClaimsPrincipalFactoryOption,
        identitySessionManager,
        cache,
        clock,
        webClientInfoProvider,
        options)
{
    private readonly IConfiguration _configuration = configuration;
    
    private bool? _disabled;
    /// <summary>
    /// Read once per instance and then cached. A missing key counts as enabled, so checks are
    /// skipped only when the setting is explicitly false.
    /// </summary>
    public bool Disabled => _disabled ??= !_configuration
        .GetValue<bool>(ConfigurationKeys.IdentitySessionCheckIsEnabled, true);

    public override async Task<bool> IsValidateAsync(
        string sessionId)
    {
        return await IsValidateAsync(sessionId, CancellationToken.None);
    }
    
    public virtual async Task<bool> IsValidateAsync(
        string sessionId,
        CancellationToken cancellationToken)
    {
        if (Disabled)
        {
            return true;
        }

        // WaitAsync only abandons the wait on cancellation; the base check itself keeps running.
        return await base.IsValidateAsync(sessionId).WaitAsync(cancellationToken).ConfigureAwait(false);
    }
}
