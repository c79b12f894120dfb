/*
 * Serves three reads of organization units mapped to DTOs: the direct children of the current
 * user's unit, that unit with all its descendants, and a filtered page for any input. The reads
 * carry CacheResponse, the two per-user ones with IsIdentityUser so their keys end with the user's
 * id and unit, and each Invalidate method hands CacheInvalidationService a pattern naming this
 * class and the read's method. Every method has an overload without a token that passes
 * CancellationToken.None. A user without a unit claim gets HTTP 400 from the per-user reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Caches;
using OBSAVIK.Constants;
using OBSAVIK.Contracts.CacheInvalidation;
using OBSAVIK.Contracts.Identity;
using OBSAVIK.Exceptions;
using OBSAVIK.Extensions;
using OBSAVIK.Identity.Domain;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Users;

namespace OBSAVIK.Identity.Application;

/// <summary>
/// The organization units the current user may see, cached per user; each Invalidate… method removes
/// the cached entries of its read.
/// </summary>
public class CustomOrganizationUnitAppService(
    IExtendedOrganizationUnitRepository organizationUnitRepository,
    ExtendedOrganizationUnitManager organizationUnitManager,
    ICurrentUser currentUser,
    ICacheInvalidationService cacheInvalidationService) : ICustomOrganizationUnitAppService, ITransientDependency
{
    public virtual Task InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(Guid orgUnitId)
    {
        return InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(orgUnitId, CancellationToken.None);
    }

    public virtual Task InvalidateGetDirectChildrenUnitsForCurrentUserCacheAsync(Guid orgUnitId, CancellationToken cancellationToken)
    {
        return InvalidateAsync(nameof(GetDirectChildrenUnitsForCurrentUser), orgUnitId, cancellationToken);
    }

    /// <summary>
    /// The token is left out of the key, so both overloads of this read share one entry per user,
    /// keyed Type:GetDirectChildrenUnitsForCurrentUser:UserId={user}:OrganizationUnitId={unit}.
    /// </summary>
    [CacheResponse(IsIdentityUser = true)]
    public virtual Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetDirectChildrenUnitsForCurrentUser()
    {
        return GetDirectChildrenUnitsForCurrentUser(CancellationToken.None);
    }

    [CacheResponse(IsIdentityUser = true)]
    public virtual async Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetDirectChildrenUnitsForCurrentUser(CancellationToken cancellationToken)
    {
        // int.MaxValue keeps the paged input from cutting the children down to one page.
        var (totalCount, items) = await organizationUnitRepository.GetFilteredListAsync(
            new GetFilteredOrganizationUnitInput { ParentId = GetCurrentUserOrganizationUnitId(), MaxResultCount = int.MaxValue },
            cancellationToken);
        return new PagedResultDto<OrganizationUnitWithDetailsDto>(totalCount, items.Select(MapToDto).ToList());
    }

    public virtual Task InvalidateGetAssignableOrgUnitsByCurrentUserCacheAsync(Guid orgUnitId)
    {
        return InvalidateGetAssignableOrgUnitsByCurrentUserCacheAsync(orgUnitId, CancellationToken.None);
    }

    public virtual Task InvalidateGetAssignableOrgUnitsByCurrentUserCacheAsync(Guid orgUnitId, CancellationToken cancellationToken)
    {
        return InvalidateAsync(nameof(GetAssignableOrgUnitsByCurrentUser), orgUnitId, cancellationToken);
    }

    [CacheResponse(IsIdentityUser = true)]
    public virtual Task<List<OrganizationUnitWithDetailsDto>> GetAssignableOrgUnitsByCurrentUser()
    {
        return GetAssignableOrgUnitsByCurrentUser(CancellationToken.None);
    }

    [CacheResponse(IsIdentityUser = true)]
    public virtual async Task<List<OrganizationUnitWithDetailsDto>> GetAssignableOrgUnitsByCurrentUser(CancellationToken cancellationToken)
    {
        // The unit is looked up first: a claim naming a unit that no longer exists gives an empty
        // list, and a South Branch user gets South Branch and South Depot.
        return (await organizationUnitManager.FindParentWithChildrenAsync(GetCurrentUserOrganizationUnitId(), cancellationToken))
            .Select(MapToDto)
            .ToList();
    }

    public virtual Task InvalidateGetFilteredListAsyncCacheAsync()
    {
        return InvalidateGetFilteredListAsyncCacheAsync(CancellationToken.None);
    }

    public virtual Task InvalidateGetFilteredListAsyncCacheAsync(CancellationToken cancellationToken)
    {
        // The trailing wildcard covers the serialized input, so every cached filtered list is
        // removed, whatever its filter, and for all users, as these keys hold no user.
        return cacheInvalidationService.InvalidateByPatternAsync(
            $"{GetType().Name}:{nameof(GetFilteredListAsync)}:{CachePatterns.Wildcard}", cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Without IsIdentityUser the key has no user, so callers passing equal input values share one
    /// entry, the input being written into the key as JSON.
    /// </summary>
    [CacheResponse]
    public virtual Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetFilteredListAsync(GetFilteredOrganizationUnitInput input)
    {
        return GetFilteredListAsync(input, CancellationToken.None);
    }

    [CacheResponse]
    public virtual async Task<PagedResultDto<OrganizationUnitWithDetailsDto>> GetFilteredListAsync(GetFilteredOrganizationUnitInput input, CancellationToken cancellationToken)
    {
        var (totalCount, items) = await organizationUnitRepository.GetFilteredListAsync(input, cancellationToken);
        return new PagedResultDto<OrganizationUnitWithDetailsDto>(totalCount, items.Select(MapToDto).ToList());
    }

    /// <summary>
    /// Removes the method's entries cached for users of the given unit.
    /// </summary>
    protected virtual Task InvalidateAsync(string methodName, Guid orgUnitId, CancellationToken cancellationToken)
    {
        // The wildcard spans the user id, so the entries of every user of the unit go: pattern
        // S:M:*:OrganizationUnitId=u1 matches key S:M:UserId=a:OrganizationUnitId=u1.
        return cacheInvalidationService.InvalidateByPatternAsync(
            $"{GetType().Name}:{methodName}:{CachePatterns.Wildcard}:OrganizationUnitId{CachePatterns.EqualsSeparator}{orgUnitId}",
            cancellationToken: cancellationToken);
    }

    protected virtual Guid GetCurrentUserOrganizationUnitId()
    {
        // A missing or unparsable unit claim gives null, which becomes HTTP 400.
        return currentUser.GetOrganizationUnitId()
               ?? throw new BadRequestUserFriendlyException(LocalizationKeys.CurrentUserNotAssignedToOrgUnit);
    }

    /// <summary>
    /// Only these five fields are copied; the DTO's other members keep their defaults.
    /// </summary>
    protected static OrganizationUnitWithDetailsDto MapToDto(OrganizationUnit organizationUnit) => new()
    {
        Id = organizationUnit.Id,
        ParentId = organizationUnit.ParentId,
        Code = organizationUnit.Code,
        DisplayName = organizationUnit.DisplayName,
        CreationTime = organizationUnit.CreationTime
    };
}
