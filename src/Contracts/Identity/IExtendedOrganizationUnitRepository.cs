/*
 * Extends ABP's organization-unit repository with a query by code, a filtered page with its total
 * count, member counts per unit, and lists whose defaults ask for everything.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Identity;

namespace OBSAVIK.Contracts.Identity;

public interface IExtendedOrganizationUnitRepository : IOrganizationUnitRepository
{
    Task<List<OrganizationUnit>> GetParentAndChildrenWithParentCodeAsync(string code, bool includeDetails = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The total comes back with the page, so one call fills a PagedResultDto; the overload without
    /// a token lets callers omit it.
    /// </summary>
    Task<(int totalCount, List<OrganizationUnit> items)> GetFilteredListAsync(GetFilteredOrganizationUnitInput input);
    Task<(int totalCount, List<OrganizationUnit> items)> GetFilteredListAsync(GetFilteredOrganizationUnitInput input, CancellationToken cancellationToken);

    Task<Dictionary<Guid, int>> GetMemberCountsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The defaults, int.MaxValue results from a skip of zero, ask for the whole list.
    /// </summary>
    Task<List<OrganizationUnit>> GetListAsync(string? filterText = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, bool includeDetails = true, CancellationToken cancellationToken = default);

    Task<List<OrganizationUnit>> GetListAsNoTrackingAsync(string? filterText = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, bool includeDetails = true, CancellationToken cancellationToken = default);
}
