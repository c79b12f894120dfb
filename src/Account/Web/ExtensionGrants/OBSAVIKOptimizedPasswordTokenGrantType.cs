/*
 * Checks a username and password against ASP.NET Core Identity for a custom OpenIddict extension
 * grant. GetUserAsync overrides the hook of AbstractTokenExtensionGrant and returns either an
 * error result or the matched user. Both the user manager and the sign-in manager are resolved
 * from the request's services on each call, so the grant keeps no state of its own.
 */
using System;
using System.Threading.Tasks;
using OBSAVIK.Constants;
using OBSAVIK.Contracts;
using OBSAVIK.Contracts.Identity;
using OBSAVIK.OpenIddict.ExtensionGrantTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using MimeTypes = OBSAVIK.Constants.MimeTypes;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;

using Volo.Abp.OpenIddict.ExtensionGrantTypes;
using Volo.Abp.Security.Claims;
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Account.Web.ExtensionGrants;

/// <summary>
/// Excludes this class's calls from ABP auditing.
/// </summary>
[DisableAuditing]
public class OBSAVIKOptimizedPasswordTokenGrantType : AbstractTokenExtensionGrant
{
    /// <summary>
    /// Clients send this value as the grant_type of a token request to select this grant.
    /// </summary>
    public const string GrantTypeName = "obsavik_password";

    public override string Name => GrantTypeName;

    protected override async Task<UserSigninResult> GetUserAsync(ExtensionGrantContext context)
    {
        // A null, empty or whitespace-only username or password fails with invalid_request before
        // any user lookup is made.
        if (string.IsNullOrWhiteSpace(context.Request.Username) ||
            string.IsNullOrWhiteSpace(context.Request.Password))
        {
            return UserSigninResult.InvalidRequestResult(
                OpenIddictConstants.Errors.InvalidRequest,
                ErrorMessages.UsernamePasswordRequired);
        }

        var userManager = context.HttpContext.RequestServices.GetRequiredService<IdentityUserManager>();
        var identityUser = await userManager.FindByNameAsync(context.Request.Username);
        
        // An unknown user gets the same invalid_grant error and message as a wrong password, so a
        // client cannot tell the two apart.
        if (identityUser == null)
        {
            return UserSigninResult.InvalidRequestResult(
                OpenIddictConstants.Errors.InvalidGrant,
                ErrorMessages.InvalidUsernameOrPassword);
        }

        var signInManager = context.HttpContext.RequestServices.GetRequiredService<SignInManager<IdentityUser>>();
        // The argument true turns on lockout on failure, so each wrong password counts toward
        // locking the account. WaitAsync stops the wait if the client aborts the request, but it
        // does not cancel the check itself.
        var result = await signInManager.CheckPasswordSignInAsync(identityUser, context.Request.Password, true)
            .WaitAsync(context.HttpContext.RequestAborted)
            .ConfigureAwait(false);

        // Every unsuccessful outcome maps to the same invalid_grant error, including a locked-out
        // account, a not-allowed account or one that needs two-factor sign-in.
        if (!result.Succeeded)
        {
            return UserSigninResult.InvalidRequestResult(
                OpenIddictConstants.Errors.InvalidGrant,
                ErrorMessages.InvalidUsernameOrPassword);
        }

        return UserSigninResult.SuccessResult(identityUser);
    }
}
