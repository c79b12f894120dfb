/*
 * Adds user queries scoped to organization units on top of ABP's EF Core user repository.
 * GetDistinctOrganizationUnitsForUsersAsync collects the units a set of users belong to.
 * GetListAsync and GetCountAsync both build on GetFilteredQueryableAsync, so a page and its total
 * apply the same filters; the list then sorts by a dynamic LINQ string and pages. Each query uses
 * GetCancellationToken, which falls back to the ambient token when none is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Contracts.Identity;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Identity;
using Volo.Abp.Identity.EntityFrameworkCore;

namespace OBSAVIK.Identity.EntityFrameworkCore;

public class ExtendedEfCoreIdentityUserRepository(IDbContextProvider<IIdentityDbContext> dbContextProvider)
    : EfCoreIdentityUserRepository(dbContextProvider), IExtendedIdentityUserRepository
{
    public virtual Task<List<Guid>> GetDistinctOrganizationUnitsForUsersAsync(List<Guid> userIds)
    {
        return GetDistinctOrganizationUnitsForUsersAsync(userIds, CancellationToken.None);
    }

    public virtual async Task<List<Guid>> GetDistinctOrganizationUnitsForUsersAsync(List<Guid> userIds, CancellationToken cancellationToken)
    {
        // Contains becomes an IN list over the ids and Distinct collapses a unit shared by several
        // users, so users A and B both in unit X give X once; an empty id list gives an empty
        // result.
        return await (await GetDbSetAsync())
            .Where(u => userIds.Contains(u.Id))
            .SelectMany(u => u.OrganizationUnits)
            .Select(ou => ou.OrganizationUnitId)
            .Distinct()
            .ToListAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// organizationUnitIds is required: an empty array matches no user.
    /// </summary>
    public virtual async Task<List<IdentityUser>> GetListAsync(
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
        CancellationToken cancellationToken = default)
    {
        // Sorting is a dynamic LINQ expression such as "Email desc"; a blank value sorts by
        // UserName ascending, and a name that is not a property throws when parsed. The defaults
        // skip 0 and take int.MaxValue, so everything is returned.
        return await (await GetFilteredQueryableAsync(organizationUnitIds, filter, roleId, organizationUnitId, userName, phoneNumber,
                emailAddress, name, surname, isLockedOut, notActive, emailConfirmed, isExternal, maxCreationTime, minCreationTime,
                maxModificationTime, minModificationTime))
            .OrderBy(string.IsNullOrWhiteSpace(sorting) ? nameof(IdentityUser.UserName) : sorting)
            .PageBy(skipCount, maxResultCount)
            .ToListAsync(GetCancellationToken(cancellationToken));
    }

    public virtual async Task<int> GetCountAsync(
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
        CancellationToken cancellationToken = default)
    {
        // Sorting and paging are left out, so this is the total across all pages for the same
        // filters.
        return await (await GetFilteredQueryableAsync(organizationUnitIds, filter, roleId, organizationUnitId, userName, phoneNumber,
                emailAddress, name, surname, isLockedOut, notActive, emailConfirmed, isExternal, maxCreationTime, minCreationTime,
                maxModificationTime, minModificationTime))
            .CountAsync(GetCancellationToken(cancellationToken));
    }

    /// <summary>
    /// Only users in one of the given units are listed; each other filter applies when it has a value.
    /// </summary>
    protected virtual async Task<IQueryable<IdentityUser>> GetFilteredQueryableAsync(
        Guid[] organizationUnitIds,
        string? filter,
        Guid? roleId,
        Guid? organizationUnitId,
        string? userName,
        string? phoneNumber,
        string? emailAddress,
        string? name,
        string? surname,
        bool? isLockedOut,
        bool? notActive,
        bool? emailConfirmed,
        bool? isExternal,
        DateTime? maxCreationTime,
        DateTime? minCreationTime,
        DateTime? maxModificationTime,
        DateTime? minModificationTime)
    {
        // Captured once so the lockout test compares every row against the same instant.
        var now = DateTimeOffset.UtcNow;
        // A user must be in one of the given units; organizationUnitId need not be one of them, so
        // a user in a given unit who is also in that unit passes. filter is a substring test over
        // user name, email, name, surname and phone, with null checks on the optional columns.
        // isLockedOut true keeps users with lockout enabled and an end in the future; false keeps
        // all others, expired lockouts included. notActive true keeps inactive users. The time
        // bounds are inclusive, and a user never modified fails both modification bounds.
        return (await GetDbSetAsync())
            .Where(u => u.OrganizationUnits.Any(ou => organizationUnitIds.Contains(ou.OrganizationUnitId)))
            .WhereIf(!string.IsNullOrWhiteSpace(filter), u =>
                u.UserName.Contains(filter!) ||
                u.Email.Contains(filter!) ||
                (u.Name != null && u.Name.Contains(filter!)) ||
                (u.Surname != null && u.Surname.Contains(filter!)) ||
                (u.PhoneNumber != null && u.PhoneNumber.Contains(filter!)))
            .WhereIf(roleId.HasValue, u => u.Roles.Any(r => r.RoleId == roleId))
            .WhereIf(organizationUnitId.HasValue, u => u.OrganizationUnits.Any(ou => ou.OrganizationUnitId == organizationUnitId))
            .WhereIf(!string.IsNullOrWhiteSpace(userName), u => u.UserName == userName)
            .WhereIf(!string.IsNullOrWhiteSpace(phoneNumber), u => u.PhoneNumber == phoneNumber)
            .WhereIf(!string.IsNullOrWhiteSpace(emailAddress), u => u.Email == emailAddress)
            .WhereIf(!string.IsNullOrWhiteSpace(name), u => u.Name == name)
            .WhereIf(!string.IsNullOrWhiteSpace(surname), u => u.Surname == surname)
            .WhereIf(isLockedOut.HasValue, u => (u.LockoutEnabled && u.LockoutEnd != null && u.LockoutEnd > now) == isLockedOut)
            .WhereIf(notActive.HasValue, u => u.IsActive == !notActive)
            .WhereIf(emailConfirmed.HasValue, u => u.EmailConfirmed == emailConfirmed)
            .WhereIf(isExternal.HasValue, u => u.IsExternal == isExternal)
            .WhereIf(maxCreationTime.HasValue, u => u.CreationTime <= maxCreationTime)
            .WhereIf(minCreationTime.HasValue, u => u.CreationTime >= minCreationTime)
            .WhereIf(maxModificationTime.HasValue, u => u.LastModificationTime <= maxModificationTime)
            .WhereIf(minModificationTime.HasValue, u => u.LastModificationTime >= minModificationTime);
    }
}
