// Stand-in for ABP's Volo.Abp.OpenIddict.AspNetCore package (not served here): the extension-grant
// contracts and the token endpoint (connect/token, for OpenIddict's passthrough) that hands a custom
// grant type to its registered ITokenExtensionGrant. Plain code, not ABP itself.

using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;
using Volo.Abp.OpenIddict.ExtensionGrantTypes;

namespace Volo.Abp.OpenIddict.ExtensionGrantTypes
{
    /// <summary>
    /// Hands a token request to the ITokenExtensionGrant registered under its grant type, and
    /// otherwise answers unsupported_grant_type.
    /// </summary>
    public interface ITokenExtensionGrant
    {
        string Name { get; }
        Task<IActionResult> HandleAsync(ExtensionGrantContext context);
    }

    public class ExtensionGrantContext(HttpContext httpContext, OpenIddictRequest request)
    {
        public HttpContext HttpContext { get; } = httpContext;
        public OpenIddictRequest Request { get; } = request;
    }

    public class AbpOpenIddictExtensionGrantsOptions
    {
        public Dictionary<string, ITokenExtensionGrant> Grants { get; } = [];
    }
}

namespace Volo.Abp.OpenIddict
{
    [Route("connect/token")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TokenController(IOptions<AbpOpenIddictExtensionGrantsOptions> options) : AbpControllerBase
    {
        [HttpPost]
        public virtual async Task<IActionResult> HandleAsync()
        {
            var request = HttpContext.GetOpenIddictServerRequest()
                          ?? throw new InvalidOperationException("The OpenIddict server request cannot be retrieved.");
            // ABP's controller also handles the password, authorization_code, refresh_token and
            // client_credentials grants itself, but here they are refused.
            if (request.GrantType != null && options.Value.Grants.TryGetValue(request.GrantType, out var grant))
            {
                return await grant.HandleAsync(new ExtensionGrantContext(HttpContext, request));
            }

            return Forbid(
                new AuthenticationProperties(new Dictionary<string, string?>
                {
                    [OpenIddictServerAspNetCoreConstants.Properties.Error] = OpenIddictConstants.Errors.UnsupportedGrantType,
                    [OpenIddictServerAspNetCoreConstants.Properties.ErrorDescription] = "The specified grant type is not supported."
                }),
                OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }
    }

    [DependsOn(typeof(AbpAspNetCoreMvcModule))]
    public class AbpOpenIddictAspNetCoreModule : AbpModule
    {
    }
}
