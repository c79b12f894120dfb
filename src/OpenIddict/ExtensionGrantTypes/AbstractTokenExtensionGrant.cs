/*
 * Base class for OpenIddict extension grants: a subclass supplies the grant name and a user
 * lookup, and HandleAsync turns that lookup into a token response. A failed lookup becomes a
 * Forbid whose properties carry the error and description, which OpenIddict returns as the token
 * endpoint error. On success the method builds the Identity principal, sets the subject and
 * single-unit claims, copies the requested scopes and signs in, so that OpenIddict issues the
 * tokens.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using OBSAVIK.Constants;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using Volo.Abp.OpenIddict.ExtensionGrantTypes;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

namespace OBSAVIK.OpenIddict.ExtensionGrantTypes;

/// <summary>
/// A custom token grant that signs in the user GetUserAsync finds, or forbids with its error.
/// </summary>
public abstract class AbstractTokenExtensionGrant : ITokenExtensionGrant
{
    public abstract string Name { get; }

    protected abstract Task<UserSigninResult> GetUserAsync(ExtensionGrantContext context);

    public virtual async Task<IActionResult> HandleAsync(ExtensionGrantContext context)
    {
        var result = await GetUserAsync(context);
        if (!result.Succeeded)
        {
            return new ForbidResult(
                OpenIddictServerAspNetCoreDefaults.AuthenticationScheme,
                new AuthenticationProperties(new Dictionary<string, string?>
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = result.Error,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = result.ErrorDescription
                }));
        }

        // Succeeded is defined as User being non-null, so the null-forgiving access holds past the
        // check above.
        var user = result.User!;
        var principal = await context.HttpContext.RequestServices
            .GetRequiredService<SignInManager<IdentityUser>>()
            .CreateUserPrincipalAsync(user);
        var identity = (ClaimsIdentity)principal.Identity!;
        // SetClaim replaces any subject claim already present, so the subject is always the user
        // id, whatever the principal factory set.
        identity.SetClaim(OpenIddictConstants.Claims.Subject, user.Id.ToString());
        // The unit claim is what ICurrentUser.GetOrganizationUnitId reads; a user in several units gets none.
        if (user.OrganizationUnits.Count == 1)
        {
            identity.SetClaim(ClaimNames.OrganizationUnitId, user.OrganizationUnits.First().OrganizationUnitId.ToString());
        }

        principal.SetScopes(context.Request.GetScopes());
        // Every claim, including the subject and unit id, goes to the access token only; none is
        // marked for an identity token.
        foreach (var claim in principal.Claims)
        {
            claim.SetDestinations(OpenIddictConstants.Destinations.AccessToken);
        }

        return new Microsoft.AspNetCore.Mvc.SignInResult(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme, principal);
    }
}
