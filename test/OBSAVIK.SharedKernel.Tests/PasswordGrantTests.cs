/*
 * Drives the "obsavik_password" extension grant by taking it from ABP's grant options and calling
 * HandleAsync with a bare HttpContext, without going through a token endpoint. Successful calls
 * give a SignInResult for the OpenIddict server scheme. Failures give a ForbidResult whose
 * properties carry an OpenIddict error code. Each test creates the user "ada" with one unit
 * through the extended user manager.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OBSAVIK.Identity.Domain;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using OpenIddict.Server.AspNetCore;
using Volo.Abp.Identity;
using Volo.Abp.OpenIddict.ExtensionGrantTypes;

namespace OBSAVIK;

public class PasswordGrantTests
{
    private static async Task<IActionResult> RequestTokenAsync(IServiceProvider services, string? username, string? password)
    {
        // The dictionary indexer throws if the grant was not registered under this name.
        var grant = services.GetRequiredService<IOptions<AbpOpenIddictExtensionGrantsOptions>>().Value.Grants["obsavik_password"];
        return await grant.HandleAsync(new ExtensionGrantContext(
            new DefaultHttpContext { RequestServices = services },
            new OpenIddictRequest { GrantType = "obsavik_password", Username = username, Password = password }));
    }

    /// <summary>
    /// The cast gives access to the CreateAsync overload that takes a DTO with unit ids; it throws
    /// if the registered IdentityUserManager is another type.
    /// </summary>
    private static async Task<IdentityUser> CreateUserAsync(IServiceProvider services, Guid unitId) =>
        await ((ExtendedIdentityUserManager)services.GetRequiredService<IdentityUserManager>()).CreateAsync(new IdentityUserCreateDto
        {
            UserName = "ada", Email = "ada@example.org", Password = "Passw0rd!", IsActive = true, OrganizationUnitIds = [unitId]
        });

    [Fact]
    public async Task Good_credentials_sign_in_with_subject_and_unit_claim()
    {
        using var application = await TestApplication.CreateAsync();
        using var scope = application.ServiceProvider.CreateScope();
        var unitId = Guid.NewGuid();
        var user = await CreateUserAsync(scope.ServiceProvider, unitId);

        var signIn = Assert.IsType<SignInResult>(await RequestTokenAsync(scope.ServiceProvider, "ada", "Passw0rd!"));
        Assert.Equal(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, signIn.AuthenticationScheme);
        Assert.Equal(user.Id.ToString(), signIn.Principal.GetClaim(OpenIddictConstants.Claims.Subject));
        // With exactly one unit, its id is copied into the claim.
        Assert.Equal(unitId.ToString(), signIn.Principal.GetClaim("OrganizationUnitId"));
        // The grant type must also be listed in the server options, or OpenIddict would not accept
        // requests for it.
        Assert.Contains("obsavik_password", scope.ServiceProvider.GetRequiredService<IOptions<OpenIddictServerOptions>>().Value.GrantTypes);

        // With a second unit the claim is left out, so the unit claim appears only for a single
        // membership.
        user.AddOrganizationUnit(Guid.NewGuid());
        await scope.ServiceProvider.GetRequiredService<IdentityUserManager>().UpdateAsync(user);
        signIn = Assert.IsType<SignInResult>(await RequestTokenAsync(scope.ServiceProvider, "ada", "Passw0rd!"));
        Assert.Null(signIn.Principal.GetClaim("OrganizationUnitId"));
    }

    [Fact]
    public async Task Blank_credentials_are_invalid_request_and_unknown_user_or_wrong_password_invalid_grant()
    {
        using var application = await TestApplication.CreateAsync();
        using var scope = application.ServiceProvider.CreateScope();
        var user = await CreateUserAsync(scope.ServiceProvider, Guid.NewGuid());

        async Task<string?> ErrorAsync(string? username, string? password) =>
            Assert.IsType<ForbidResult>(await RequestTokenAsync(scope.ServiceProvider, username, password))
                .Properties!.Items[OpenIddictServerAspNetCoreConstants.Properties.Error];

        // A whitespace-only username counts as blank and is rejected as a malformed request,
        // before any user lookup.
        Assert.Equal(OpenIddictConstants.Errors.InvalidRequest, await ErrorAsync(" ", "Passw0rd!"));
        Assert.Equal(OpenIddictConstants.Errors.InvalidGrant, await ErrorAsync("bob", "Passw0rd!"));
        Assert.Equal(OpenIddictConstants.Errors.InvalidGrant, await ErrorAsync("ada", "wrong"));
        // An inactive user is refused as invalid_grant even with the correct password.
        user.SetIsActive(false);
        await scope.ServiceProvider.GetRequiredService<IdentityUserManager>().UpdateAsync(user);
        Assert.Equal(OpenIddictConstants.Errors.InvalidGrant, await ErrorAsync("ada", "Passw0rd!"));
        // A fresh scope reads the stored user rather than the tracked instance; across the
        // attempts on "ada", one failure has been recorded.
        using var later = application.ServiceProvider.CreateScope();
        Assert.Equal(1, (await later.ServiceProvider.GetRequiredService<IdentityUserManager>().FindByNameAsync("ada"))!.AccessFailedCount);
    }
}
