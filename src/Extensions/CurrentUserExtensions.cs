using System;
using OBSAVIK.Constants;
using Volo.Abp.Users;

namespace OBSAVIK.Extensions;

public static class CurrentUserExtensions
{
    /// <summary>
    /// The unit id of the OrganizationUnitId claim, or null when the user has none.
    /// </summary>
    public static Guid? GetOrganizationUnitId(this ICurrentUser currentUser) =>
        Guid.TryParse(currentUser.FindClaim(ClaimNames.OrganizationUnitId)?.Value, out var id) ? id : null;
}
