/*
 * Extends ABP's IIdentityUserRepository with queries limited to a set of organization units. It
 * adds the distinct organization unit ids for a list of users, and a user list and count that
 * share the same filters.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Identity;

namespace OBSAVIK.Contracts.Identity;
public interface IExtendedIdentityUserRepository : IIdentityUserRepository
{
    // Custom methods for filtering by OrganizationUnitIds

    // Get distinct organization unit IDs for multiple users
    Task<List<Guid>> GetDistinctOrganizationUnitsForUsersAsync(List<Guid> userIds);
    Task<List<Guid>> GetDistinctOrganizationUnitsForUsersAsync(List<Guid> userIds, CancellationToken cancellationToken);

    /// <summary>
    /// The organizationUnitIds array has no default, so every call must pass a scope. All filters
    /// after it default to null, and paging defaults to maxResultCount int.MaxValue with skipCount
    /// 0.
    /// </summary>
    Task<List<IdentityUser>> GetListAsync(
        Guid[] organizationUnitIds,
        string? filter = null,
        Guid? roleId = null,
        Guid? organizationUnitId = null,
        string? userName = null,
        string? phoneNumber = null,
        string? emailAddress = null,
        string? name = null,
        string? surname = null,
        bool? isLockedOut = null,
        bool? notActive = null,
        bool? emailConfirmed = null,
        bool? isExternal = null,
        DateTime? maxCreationTime = null,
        DateTime? minCreationTime = null,
        DateTime? maxModificationTime = null,
        DateTime? minModificationTime = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same filters as GetListAsync without sorting and paging, so the same arguments can
    /// give the total count for a paged list.
    /// </summary>
    Task<int> GetCountAsync(
        Guid[] organizationUnitIds,
        string? filter = null,
        Guid? roleId = null,
        Guid? organizationUnitId = null,
        string? userName = null,
        string? phoneNumber = null,
        string? emailAddress = null,
        string? name = null,
        string? surname = null,
        bool? isLockedOut = null,
        bool? notActive = null,
        bool? emailConfirmed = null,
        bool? isExternal = null,
        DateTime? maxCreationTime = null,
        DateTime? minCreationTime = null,
        DateTime? maxModificationTime = null,
        DateTime? minModificationTime = null,
        CancellationToken cancellationToken = default);
}
