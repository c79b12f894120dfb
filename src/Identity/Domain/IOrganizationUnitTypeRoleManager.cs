using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OBSAVIK.Identity.Domain;

/// <summary>
/// The roles that may be given to a user of an organization unit. Optional: the application hands in
/// an implementation, and ExtendedIdentityUserManager checks roles only when one is registered.
/// </summary>
public interface IOrganizationUnitTypeRoleManager
{
    Task<IEnumerable<string>> GetAssignableRolesByOrganizationUnitIdAsync(Guid organizationUnitId, CancellationToken cancellationToken);
}
