/*
 * Application service contract for organization unit queries tied to the current user and for a
 * filtered list. Each query is paired with a method that invalidates its cached results. The two
 * current-user invalidations take an organization unit id, while the filtered-list invalidation
 * takes none. Every method has an overload with a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Identity;

namespace OBSAVIK.Contracts.Identity;

public interface ICustomOrganizationUnitAppService : IApplicationService
{
    // Cache invalidation for GetDirectChildrenUnitsForCurrentUser
    Task InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(System.Guid orgUnitId);
    Task InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(System.Guid orgUnitId, CancellationToken cancellationToken);

    Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetDirectChildrenUnitsForCurrentUser();
    Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetDirectChildrenUnitsForCurrentUser(CancellationToken cancellationToken);
    
    // Cache invalidation for GetAssignableOrgUnitsByCurrentUser
    Task InvalidateGetAssignableOrgUnitsByCurrentUserCacheAsync(System.Guid orgUnitId);
    Task InvalidateGetAssignableOrgUnitsByCurrentUserCacheAsync(System.Guid orgUnitId, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a plain list, not a paged result like the other two queries.
    /// </summary>
    Task<List<OrganizationUnitWithDetailsDto>> GetAssignableOrgUnitsByCurrentUser();
    Task<List<OrganizationUnitWithDetailsDto>> GetAssignableOrgUnitsByCurrentUser(CancellationToken cancellationToken);

    // Cache invalidation for GetFilteredListAsync
    Task InvalidateGetFilteredListAsyncCacheAsync();
    Task InvalidateGetFilteredListAsyncCacheAsync(CancellationToken cancellationToken);

    Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetFilteredListAsync(GetFilteredOrganizationUnitInput input);
    Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetFilteredListAsync(GetFilteredOrganizationUnitInput input, CancellationToken cancellationToken);
}
