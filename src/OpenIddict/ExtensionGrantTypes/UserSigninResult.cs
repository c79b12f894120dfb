using Volo.Abp.Identity;

namespace OBSAVIK.OpenIddict.ExtensionGrantTypes;

/// <summary>
/// The outcome of a grant's user lookup: the signed-in user, or the OpenIddict error to answer.
/// </summary>
public class UserSigninResult
{
    public bool Succeeded => User != null;
    public IdentityUser? User { get; private init; }
    public string? Error { get; private init; }
    public string? ErrorDescription { get; private init; }

    public static UserSigninResult SuccessResult(IdentityUser user) => new() { User = user };

    public static UserSigninResult InvalidRequestResult(string error, string errorDescription) =>
        new() { Error = error, ErrorDescription = errorDescription };
}
