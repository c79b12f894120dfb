/*
 * Extends the ABP identity user manager with user creation from a create DTO, a separate student
 * creation path, and checks on organization-unit and role assignment. CreateAsync builds the user
 * with a time-ordered id, attaches roles looked up by name and the given organization units, then
 * hands the user to the base manager for validation, password hashing and storage, and sets
 * lockout last. CreateForStudentAsync fixes the confirmation and activity flags and attaches no
 * roles or units. Each public method here has an overload that passes CancellationToken.None.
 * Failures are reported by throwing UserFriendlyException or BadRequestUserFriendlyException
 * rather than by returning a result.
 */
using OBSAVIK.Contracts.Identity;
using OBSAVIK.Exceptions;
using OBSAVIK.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using Volo.Abp.Threading;
using Volo.Abp.Users;

namespace OBSAVIK.Identity.Domain;
public class ExtendedIdentityUserManager : IdentityUserManager
{
    private readonly IExtendedIdentityUserRepository _extendedIdentityUserRepository;
    private readonly ICurrentUser _currentUser;
    private readonly ExtendedOrganizationUnitManager _organizationUnitManager;
    private readonly IdentityRoleManager _identityRoleManager;
    /// <summary>
    /// Kept so ValidateOuAndRolesAssignmentForUserAsync can resolve
    /// IOrganizationUnitTypeRoleManager on demand, which may be absent.
    /// </summary>
    private readonly IServiceProvider _services;
    public ExtendedIdentityUserManager(IdentityUserStore store, IIdentityRoleRepository roleRepository, IIdentityUserRepository userRepository, IOptions<IdentityOptions> optionsAccessor, IPasswordHasher<IdentityUser> passwordHasher, IEnumerable<IUserValidator<IdentityUser>> userValidators, IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators, ILookupNormalizer keyNormalizer, IdentityErrorDescriber errors, IServiceProvider services, ILogger<ExtendedIdentityUserManager> logger, ICancellationTokenProvider cancellationTokenProvider, IOrganizationUnitRepository organizationUnitRepository, ISettingProvider settingProvider, IDistributedEventBus distributedEventBus, IIdentityLinkUserRepository identityLinkUserRepository, IDistributedCache<AbpDynamicClaimCacheItem> dynamicClaimCache, IExtendedIdentityUserRepository extendedIdentityUserRepository, ICurrentUser currentUser, ExtendedOrganizationUnitManager extendedOrganizationUnitManager, IdentityRoleManager identityRoleManager) : base(store, roleRepository, userRepository, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger, cancellationTokenProvider, organizationUnitRepository, settingProvider, distributedEventBus, identityLinkUserRepository, dynamicClaimCache)
    {
        _extendedIdentityUserRepository = extendedIdentityUserRepository;
        _currentUser = currentUser;
        _organizationUnitManager = extendedOrganizationUnitManager;
        _identityRoleManager = identityRoleManager;
        _services = services;
    }

    public virtual Task<IdentityUser> CreateAsync(IdentityUserCreateDto user)
    {
        return CreateAsync(user, CancellationToken.None);
    }

    public virtual async Task<IdentityUser> CreateAsync(IdentityUserCreateDto user, CancellationToken cancellationToken)
    {
        // CreateVersion7 gives a time-ordered GUID, so new users' ids sort roughly by creation
        // time.
        var identityUser = new IdentityUser(Guid.CreateVersion7(), user.UserName, user.Email){
            Name = user.Name,
            Surname = user.Surname,
        };
        identityUser.SetShouldChangePasswordOnNextLogin(user.ShouldChangePasswordOnNextLogin);
        identityUser.SetEmailConfirmed(user.EmailConfirmed);
        identityUser.SetPhoneNumber(user.PhoneNumber, user.PhoneNumberConfirmed);
        identityUser.SetIsActive(user.IsActive);

        // A null or empty role list skips all lookups, so the user is created with no roles.
        if (user.RoleNames != null && user.RoleNames.Length != 0)
        {
            foreach (var roleName in user.RoleNames)
            {
                // Roles are resolved one at a time. WaitAsync only stops waiting on cancellation
                // and does not cancel the lookup itself. The first unknown name throws before the
                // user is handed to the base manager.
                var role = await _identityRoleManager.FindByNameAsync(roleName).WaitAsync(cancellationToken).ConfigureAwait(false);
                if (role == null)
                {
                    throw new UserFriendlyException($"Role not found: {roleName}");
                }

                identityUser.AddRole(role.Id);
            }
        }

        // Organization unit ids are attached as given, with no existence or scope check in this
        // method.
        if (user.OrganizationUnitIds != null && user.OrganizationUnitIds.Length != 0)
        {
            foreach (var ou in user.OrganizationUnitIds)
            {
                identityUser.AddOrganizationUnit(ou);
            }
        }

        // The base call runs the user and password validators. On failure their descriptions are
        // joined, so two errors "A" and "B" produce "Failed to create identity user: A, B".
        var createResult = await base.CreateAsync(identityUser, user.Password).WaitAsync(cancellationToken).ConfigureAwait(false);
        if (!createResult.Succeeded)
        {
            throw new UserFriendlyException($"Failed to create identity user: {string.Join(", ", createResult.Errors.Select(e => e.Description))}");
        }

        // Runs only after creation has succeeded. If it fails, the exception is thrown after the
        // user has already been passed to the base create.
        var setLockoutResult = await base.SetLockoutEnabledAsync(identityUser, user.LockoutEnabled).WaitAsync(cancellationToken).ConfigureAwait(false);
        if (!setLockoutResult.Succeeded)
        {
            throw new UserFriendlyException($"Failed to set lockout enabled: {string.Join(", ", setLockoutResult.Errors.Select(e => e.Description))}");
        }

        return identityUser;
    }

    public virtual Task<IdentityUser> CreateForStudentAsync(IdentityUserCreateDto user)
    {
        return CreateForStudentAsync(user, CancellationToken.None);
    }

    public virtual async Task<IdentityUser> CreateForStudentAsync(IdentityUserCreateDto user, CancellationToken cancellationToken)
    {
        var identityUser = new IdentityUser(Guid.CreateVersion7(), user.UserName, user.Email)
        {
            Name = user.Name,
            Surname = user.Surname,
        };
        // The DTO's ShouldChangePasswordOnNextLogin, EmailConfirmed, IsActive, RoleNames,
        // OrganizationUnitIds and LockoutEnabled values are not used on this path. Lockout is left
        // as the base manager sets it.
        identityUser.SetShouldChangePasswordOnNextLogin(false);
        identityUser.SetEmailConfirmed(true); // Auto confirm student
        identityUser.SetPhoneNumber(user.PhoneNumber, user.PhoneNumberConfirmed);
        identityUser.SetIsActive(true); // Auto activate

        var createResult = await base.CreateAsync(identityUser, user.Password).WaitAsync(cancellationToken).ConfigureAwait(false);
        if (!createResult.Succeeded)
        {
            throw new UserFriendlyException($"Failed to create identity user: {string.Join(", ", createResult.Errors.Select(e => e.Description))}");
        }

        return identityUser;
    }

    public virtual Task<bool> AreUsersInAnyOrganizationUnitAsync(Guid newUnit, List<Guid> usersIds)
    {
        return AreUsersInAnyOrganizationUnitAsync(newUnit, usersIds, CancellationToken.None);
    }

    public virtual async Task<bool> AreUsersInAnyOrganizationUnitAsync(Guid newUnit, List<Guid> usersIds, CancellationToken cancellationToken)
    {

        // Returns true when any of the users' distinct organization units differs from newUnit.
        // For example, users only in A with newUnit A give false, and users in A and B give true.
        // Users with no units give false, because Any on an empty set is false.
        return (await _extendedIdentityUserRepository.GetDistinctOrganizationUnitsForUsersAsync(usersIds, cancellationToken)).Any(x => x != newUnit);
    }




    public virtual Task ValidateOuAndRolesAssignmentForUserAsync(Guid[] ouIds, string[] roleNames)
    {
        return ValidateOuAndRolesAssignmentForUserAsync(ouIds, roleNames, CancellationToken.None);
    }

    public virtual async Task ValidateOuAndRolesAssignmentForUserAsync(Guid[] ouIds, string[] roleNames, CancellationToken cancellationToken)
    {
        // The caller's own organization unit is the scope for everything checked below, so a
        // caller without one is rejected outright.
        var currentUserOUId = _currentUser.GetOrganizationUnitId() ?? throw new BadRequestUserFriendlyException("Current user must be assigned to an organization unit");

        // Only single-unit assignment is accepted, so ouIds[0] below is the only unit to check.
        if (ouIds.Length != 1)
            throw new BadRequestUserFriendlyException("A user must have exactly one organization unit assigned");

        // The target unit must be one of the units returned for the caller's unit and its
        // children. Any unit outside that set is refused.
        if (!(await _organizationUnitManager.FindParentWithChildrenAsync(currentUserOUId, cancellationToken)).Select(x => x.Id).Contains(ouIds[0]))
            throw new BadRequestUserFriendlyException("You are not allowed to assign this organization unit to a user");

        // GetService returns null when nothing is registered, and in that case the role check is
        // skipped and any role names pass.
        var organizationUnitTypeRoleManager = _services.GetService<IOrganizationUnitTypeRoleManager>();
        if (organizationUnitTypeRoleManager is not null)
        {
            var assignableRoles = await organizationUnitTypeRoleManager.GetAssignableRolesByOrganizationUnitIdAsync(ouIds[0], cancellationToken);

            // Except keeps the requested names missing from the assignable list, using the default
            // case-sensitive string comparison. For example, {"admin","teacher"} against
            // ["teacher"] leaves "admin" and throws. An empty roleNames array always passes.
            if (roleNames.Except(assignableRoles).Any())
                throw new BadRequestUserFriendlyException("You are not allowed to assign these roles to this user");

        }
    }

    public virtual Task<Guid> GetFirstOrganizationUnitIdByUserIdAsync(Guid userId)
    {
        return GetFirstOrganizationUnitIdByUserIdAsync(userId, CancellationToken.None);
    }

    public virtual async Task<Guid> GetFirstOrganizationUnitIdByUserIdAsync(Guid userId, CancellationToken cancellationToken)
    {
        var ouIds = await _extendedIdentityUserRepository.GetDistinctOrganizationUnitsForUsersAsync([userId], cancellationToken);
        // Exactly one membership is required: zero units and more than one unit are both rejected.
        switch (ouIds.Count)
        {
            case 0:
                throw new BadRequestUserFriendlyException("User does not belong to any organization unit");
            case > 1:
                throw new BadRequestUserFriendlyException("User belongs to multiple organization units, expected only one");
        }

        // At this point the set holds exactly one id, so FirstOrDefault returns that unit and
        // never the default value.
        return ouIds.FirstOrDefault();
    }
}
