/*
 * Extends the EF Core organization unit repository with several queries. These cover a unit
 * subtree by code prefix, a filtered and paged list of one parent's children with an optional
 * pinned unit shown first, and per-unit member counts. They also cover lists ordered by a dynamic
 * sorting string, with or without change tracking. Each query starts from the DbSet or DbContext,
 * obtained with the repository's cancellation token, and runs with EF Core's async operators.
 * Overloads without a token forward CancellationToken.None.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Contracts.Identity;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;

namespace OBSAVIK.Identity.EntityFrameworkCore;

public class ExtendedEfCoreOrganizationUnitRepository: EfCoreOrganizationUnitRepository, IExtendedOrganizationUnitRepository
{
    /// <summary>
    /// Kept for GetMemberCountsAsync, which reads the context's Users set rather than this
    /// repository's DbSet.
    /// </summary>
    private readonly IDbContextProvider<IIdentityDbContext> _dbContextProvider;
    
    public ExtendedEfCoreOrganizationUnitRepository(
        IDbContextProvider<IIdentityDbContext> dbContextProvider) : base(dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }
    
    /// <summary>
    /// Matches every unit whose Code starts with the given string. Under the framework's
    /// dot-separated codes, passing a unit's code returns that unit and all its descendants. An
    /// empty code matches every unit.
    /// </summary>
    public virtual async Task<List<OrganizationUnit>> GetParentAndChildrenWithParentCodeAsync(
        string code, bool includeDetails = false, CancellationToken cancellationToken = default)
    {
        return await (await GetDbSetAsync().WaitAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false))
            .IncludeDetails(includeDetails)
            .Where(ou => ou.Code.StartsWith(code))
            .ToListAsync(cancellationToken);
    }
    
    protected virtual async Task<IQueryable<OrganizationUnit>> GetFilteredListAsyncQueryableAsync(
        GetFilteredOrganizationUnitInput input)
    {
        return await GetFilteredListAsyncQueryableAsync(input, CancellationToken.None);
    }
    
    protected virtual async Task<IQueryable<OrganizationUnit>> GetFilteredListAsyncQueryableAsync(
        GetFilteredOrganizationUnitInput input,
        CancellationToken cancellationToken)
    {
        // Builds but does not run the query. It selects units directly under input.ParentId (null
        // selects root units), optionally narrowed to one Id and to display names containing
        // Filter, matched case-insensitively by lowering both sides.
        return (await GetDbSetAsync().WaitAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false))
            .Where(x => x.ParentId == input.ParentId)
            .WhereIf(input.Id.HasValue, x => x.Id == input.Id)
            .WhereIf(!string.IsNullOrWhiteSpace(input.Filter), x => (x.DisplayName.ToLower()
                .Contains(input.Filter.ToLower())));
    }
    
    public virtual async Task<(int totalCount, List<OrganizationUnit> items)> GetFilteredListAsync(
        GetFilteredOrganizationUnitInput input)
    {
        return await GetFilteredListAsync(input, CancellationToken.None);
    }
    
    public virtual async Task<(int totalCount, List<OrganizationUnit> items)> GetFilteredListAsync(
        GetFilteredOrganizationUnitInput input,
        CancellationToken cancellationToken)
    {
        var queryable = await GetFilteredListAsyncQueryableAsync(input, GetCancellationToken(cancellationToken));

        // Counted before the pinned-unit exclusion and paging, so the total covers every unit
        // matching the filter.
        var totalCount = await queryable.CountAsync(GetCancellationToken(cancellationToken));

        var sortingByIdItem = new List<OrganizationUnit>();
        var maxResultCount = input.MaxResultCount;
        var skipCount = input.SkipCount;
        // On the first page the pinned unit takes one slot: with MaxResultCount 10, nine units
        // come from the query and the pinned one is placed first. Later pages skip one unit fewer
        // from the query, so the unit after those nine is not lost, and the pinned one is only
        // excluded, so it is never repeated.
        if (input.SortById != null && input.SortById != Guid.Empty)
        {
            if (input.SkipCount == 0)
            {
                // Fetched by id alone, without the parent or text filter, and only for the first
                // page.
                sortingByIdItem = await (await GetDbSetAsync().WaitAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false))
                        .Where(x => x.Id == input.SortById)
                        .ToListAsync(GetCancellationToken(cancellationToken));
                //remove specified item from the list and place at the top
                maxResultCount--;
            }
            else
            {
                skipCount--;
            }
            queryable = queryable
                .Where(x => x.Id != input.SortById);
        }

        // The first and later pages share this display-name ordering, so shifting skipCount by one
        // lines up with the units the first page took.
        queryable = queryable
            .OrderBy(x => x.DisplayName)
            .Skip(skipCount)
            .Take(maxResultCount);

        var items = await queryable.ToListAsync(GetCancellationToken(cancellationToken));
        // Checking the original SkipCount, not the adjusted one, keeps the pinned unit on the
        // first page only.
        if (sortingByIdItem.Count != 0 && input.SkipCount == 0)
        {
            //add specified item to the top
            items.AddFirst(sortingByIdItem[0]);
        }

        return (totalCount, items);
    }
    
    public virtual async Task<Dictionary<Guid, int>> GetMemberCountsAsync(
        CancellationToken cancellationToken = default)
    {
        // Grouping the users' organization unit links counts members per unit id. A unit with no
        // members has no entry, and a user in several units is counted once in each.
        var dbContext = await _dbContextProvider.GetDbContextAsync().WaitAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false);
        
        return (await dbContext.Users
                .SelectMany(u => u.OrganizationUnits)
                .GroupBy(ou => ou.OrganizationUnitId)
                .Select(g => new {g.Key, Count = g.Count()})
                .ToDictionaryAsync(x => x.Key, x => x.Count, GetCancellationToken(cancellationToken)));
    }
    
    protected virtual async Task<List<OrganizationUnit>> GetListAsync(
        string? filterText = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        bool includeDetails = true,
        bool asNoTracking = false,
        CancellationToken cancellationToken = default)
    {
        // Sorting is a dynamic LINQ string, defaulting to newest CreationTime first. PageBy skips
        // skipCount rows and takes maxResultCount, whose default of int.MaxValue leaves the list
        // unpaged.
        return await (await GetDbSetAsync().WaitAsync(GetCancellationToken(cancellationToken)).ConfigureAwait(false))
            .IncludeDetails(includeDetails)
            .WhereIf(!string.IsNullOrWhiteSpace(filterText), e => e.DisplayName.Contains(filterText!))
            .AsNoTrackingIf(asNoTracking)
            .OrderBy(sorting.IsNullOrEmpty() ? "CreationTime desc" : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync(GetCancellationToken(cancellationToken))
            .ConfigureAwait(false);
    }
    
    public virtual async Task<List<OrganizationUnit>> GetListAsync(string? filterText = null,
        string? sorting = null, int maxResultCount = Int32.MaxValue, int skipCount = 0,
        bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return await GetListAsync(filterText, sorting, maxResultCount, skipCount, includeDetails,
            asNoTracking: false, cancellationToken);
    }

    /// <summary>
    /// Entities returned here are not tracked, so changes to them are not saved by the unit of work
    /// unless attached again.
    /// </summary>
    public virtual async Task<List<OrganizationUnit>> GetListAsNoTrackingAsync(string? filterText = null,
        string? sorting = null, int maxResultCount = Int32.MaxValue, int skipCount = 0,
        bool includeDetails = true, CancellationToken cancellationToken = default)
    {
        return await GetListAsync(filterText, sorting, maxResultCount, skipCount, includeDetails, 
            asNoTracking: true, cancellationToken);
    }
}
