// Stand-in for ABP's Volo.Abp.Identity.Domain, .Domain.Shared and .Application.Contracts packages
// (not served here): the identity entities, repository contracts, an ASP.NET Core Identity user
// store over the user repository, the user, role and session managers, the session checker, and the
// DTOs this project names. Plain code with the members this project calls, not ABP itself.

using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.AspNetCore.WebClientInfo;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Security.Claims;
using Volo.Abp.Settings;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Identity
{
    /// <summary>
    /// Models identity users, roles, organization units and sessions as plain entities.
    /// IdentityUserStore connects ASP.NET Core Identity's UserManager to the user repository: it
    /// changes entities in memory and persists them only in CreateAsync, UpdateAsync and
    /// DeleteAsync. IdentitySessionChecker stamps the cached session item with the current time and
    /// client IP, and IdentitySessionManager copies those values onto the stored session when they
    /// differ.
    /// </summary>
    public class IdentityUser : IEntity<Guid>
    {
        protected IdentityUser()
        {
        }

        public IdentityUser(Guid id, string userName, string email)
        {
            Id = id;
            UserName = userName;
            Email = email;
        }

        public Guid Id { get; protected set; }
        public string UserName { get; set; } = null!;
        public string? NormalizedUserName { get; set; }
        public string Email { get; set; } = null!;
        public bool EmailConfirmed { get; set; }
        public string? PasswordHash { get; set; }
        public string? PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public bool LockoutEnabled { get; set; }
        public DateTimeOffset? LockoutEnd { get; set; }
        public int AccessFailedCount { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsExternal { get; set; }
        public bool ShouldChangePasswordOnNextLogin { get; set; }
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public DateTime CreationTime { get; set; } = DateTime.Now;
        public DateTime? LastModificationTime { get; set; }
        public ICollection<IdentityUserRole> Roles { get; set; } = [];
        public ICollection<IdentityUserOrganizationUnit> OrganizationUnits { get; set; } = [];

        public void SetShouldChangePasswordOnNextLogin(bool shouldChangePasswordOnNextLogin) =>
            ShouldChangePasswordOnNextLogin = shouldChangePasswordOnNextLogin;

        public void SetEmailConfirmed(bool confirmed) => EmailConfirmed = confirmed;

        public void SetPhoneNumber(string? phoneNumber, bool confirmed)
        {
            PhoneNumber = phoneNumber;
            PhoneNumberConfirmed = confirmed && !string.IsNullOrWhiteSpace(phoneNumber);
        }

        public void SetIsActive(bool isActive) => IsActive = isActive;

        public void AddRole(Guid roleId)
        {
            if (Roles.All(r => r.RoleId != roleId))
            {
                Roles.Add(new IdentityUserRole { UserId = Id, RoleId = roleId });
            }
        }

        public void AddOrganizationUnit(Guid organizationUnitId)
        {
            if (OrganizationUnits.All(ou => ou.OrganizationUnitId != organizationUnitId))
            {
                OrganizationUnits.Add(new IdentityUserOrganizationUnit { UserId = Id, OrganizationUnitId = organizationUnitId });
            }
        }
    }

    public class IdentityUserRole
    {
        public Guid UserId { get; set; }
        public Guid RoleId { get; set; }
    }

    public class IdentityUserOrganizationUnit
    {
        public Guid UserId { get; set; }
        public Guid OrganizationUnitId { get; set; }
    }

    public class IdentityRole(Guid id, string name) : IEntity<Guid>
    {
        public Guid Id { get; protected set; } = id;
        public string Name { get; set; } = name;
        public string NormalizedName { get; set; } = name.ToUpperInvariant();
    }

    /// <summary>A unit of the tree; Code is the dotted path of its ancestors' codes and its own.</summary>
    public class OrganizationUnit(Guid id, string displayName, Guid? parentId = null) : IEntity<Guid>
    {
        public Guid Id { get; protected set; } = id;
        public Guid? ParentId { get; set; } = parentId;
        public string Code { get; set; } = string.Empty;
        public string DisplayName { get; set; } = displayName;
        public DateTime CreationTime { get; set; } = DateTime.Now;
    }

    public class IdentitySession : IEntity<Guid>
    {
        public Guid Id { get; set; }
        public string SessionId { get; set; } = null!;
        public string? Device { get; set; }
        public string? DeviceInfo { get; set; }
        public Guid UserId { get; set; }
        public Guid? TenantId { get; set; }
        public string? ClientId { get; set; }
        public string? IpAddresses { get; set; }
        public DateTime SignedIn { get; set; }
        public DateTime? LastAccessed { get; set; }
    }

    public class IdentitySessionCacheItem
    {
        public DateTime? LastAccessed { get; set; }
        public string? IpAddress { get; set; }
    }

    /// <summary>Only passed through to IdentitySessionManager here.</summary>
    public class IdentityDynamicClaimsPrincipalContributorCache : ISingletonDependency
    {
    }

    public interface IIdentityUserRepository : IRepository<IdentityUser>
    {
    }

    public interface IIdentityRoleRepository : IRepository<IdentityRole>
    {
    }

    public interface IOrganizationUnitRepository : IRepository<OrganizationUnit>
    {
    }

    public interface IIdentitySessionRepository : IRepository<IdentitySession>
    {
    }

    /// <summary>Only passed through to IdentityUserManager here.</summary>
    public interface IIdentityLinkUserRepository
    {
    }

    public class NullIdentityLinkUserRepository : IIdentityLinkUserRepository, ITransientDependency
    {
    }

    /// <summary>The ASP.NET Core Identity stores UserManager and SignInManager use, over the user repository.</summary>
    public class IdentityUserStore(IIdentityUserRepository userRepository) :
        IUserPasswordStore<IdentityUser>,
        IUserLockoutStore<IdentityUser>
    {
        /// <summary>
        /// Only the password and lockout store interfaces are implemented. UserManager therefore
        /// reports SupportsUserEmail, SupportsUserRole and SupportsUserSecurityStamp as false and
        /// throws NotSupportedException from those features' methods, where ABP's store implements
        /// them.
        /// </summary>
        public async Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken cancellationToken)
        {
            await userRepository.InsertAsync(user, cancellationToken);
            return IdentityResult.Success;
        }

        /// <summary>
        /// This always reports Success, whereas ABP's store turns a concurrency failure on save
        /// into a failed IdentityResult.
        /// </summary>
        public async Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken cancellationToken)
        {
            user.LastModificationTime = DateTime.Now;
            await userRepository.UpdateAsync(user, cancellationToken);
            return IdentityResult.Success;
        }

        public async Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken cancellationToken)
        {
            await userRepository.DeleteAsync(user, cancellationToken);
            return IdentityResult.Success;
        }

        public Task<IdentityUser?> FindByIdAsync(string userId, CancellationToken cancellationToken) =>
            Guid.TryParse(userId, out var id)
                ? userRepository.FindAsync(u => u.Id == id, cancellationToken: cancellationToken)
                : Task.FromResult<IdentityUser?>(null);

        public Task<IdentityUser?> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken) =>
            userRepository.FindAsync(u => u.NormalizedUserName == normalizedUserName, cancellationToken: cancellationToken);

        public Task<string> GetUserIdAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.Id.ToString());
        public Task<string?> GetUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult<string?>(user.UserName);
        public Task<string?> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.NormalizedUserName);
        public Task<string?> GetPasswordHashAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash);
        public Task<bool> HasPasswordAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.PasswordHash != null);
        public Task<DateTimeOffset?> GetLockoutEndDateAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.LockoutEnd);
        public Task<int> GetAccessFailedCountAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.AccessFailedCount);
        public Task<bool> GetLockoutEnabledAsync(IdentityUser user, CancellationToken cancellationToken) => Task.FromResult(user.LockoutEnabled);

        public Task<int> IncrementAccessFailedCountAsync(IdentityUser user, CancellationToken cancellationToken) =>
            Task.FromResult(++user.AccessFailedCount);

        public Task SetUserNameAsync(IdentityUser user, string? userName, CancellationToken cancellationToken) => Set(() => user.UserName = userName!);
        public Task SetNormalizedUserNameAsync(IdentityUser user, string? normalizedName, CancellationToken cancellationToken) => Set(() => user.NormalizedUserName = normalizedName);
        public Task SetPasswordHashAsync(IdentityUser user, string? passwordHash, CancellationToken cancellationToken) => Set(() => user.PasswordHash = passwordHash);
        public Task SetLockoutEndDateAsync(IdentityUser user, DateTimeOffset? lockoutEnd, CancellationToken cancellationToken) => Set(() => user.LockoutEnd = lockoutEnd);
        public Task ResetAccessFailedCountAsync(IdentityUser user, CancellationToken cancellationToken) => Set(() => user.AccessFailedCount = 0);
        public Task SetLockoutEnabledAsync(IdentityUser user, bool enabled, CancellationToken cancellationToken) => Set(() => user.LockoutEnabled = enabled);

        private static Task Set(Action set)
        {
            set();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// This is a plain UserManager: the role, user, organization unit, setting, event bus,
    /// link-user, cancellation and cache arguments are never used. None of ABP's added methods,
    /// such as SetRolesAsync or SetOrganizationUnitsAsync, exist here.
    /// </summary>
    public class IdentityUserManager(
        IdentityUserStore store,
        IIdentityRoleRepository roleRepository,
        IIdentityUserRepository userRepository,
        IOptions<IdentityOptions> optionsAccessor,
        IPasswordHasher<IdentityUser> passwordHasher,
        IEnumerable<IUserValidator<IdentityUser>> userValidators,
        IEnumerable<IPasswordValidator<IdentityUser>> passwordValidators,
        ILookupNormalizer keyNormalizer,
        IdentityErrorDescriber errors,
        IServiceProvider services,
        ILogger<IdentityUserManager> logger,
        ICancellationTokenProvider cancellationTokenProvider,
        IOrganizationUnitRepository organizationUnitRepository,
        ISettingProvider settingProvider,
        IDistributedEventBus distributedEventBus,
        IIdentityLinkUserRepository identityLinkUserRepository,
        IDistributedCache<AbpDynamicClaimCacheItem> dynamicClaimCache)
        : UserManager<IdentityUser>(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger);

    /// <summary>
    /// This is not a RoleManager&lt;IdentityRole&gt;, as ABP's is, and it offers only lookup by
    /// normalized name.
    /// </summary>
    public class IdentityRoleManager(IIdentityRoleRepository roleRepository, ILookupNormalizer keyNormalizer) : ITransientDependency
    {
        public virtual Task<IdentityRole?> FindByNameAsync(string roleName)
        {
            var normalizedName = keyNormalizer.NormalizeName(roleName);
            return roleRepository.FindAsync(r => r.NormalizedName == normalizedName);
        }
    }

    /// <summary>Creates and updates the sessions of signed-in users in the session repository.</summary>
    public class IdentitySessionManager(
        IIdentitySessionRepository identitySessionRepository,
        ICurrentUser currentUser,
        IDistributedCache<IdentitySessionCacheItem> cache,
        IUnitOfWorkManager unitOfWorkManager,
        ISettingProvider settingProvider,
        IdentityDynamicClaimsPrincipalContributorCache identityDynamicClaimsPrincipalContributorCache) : ITransientDependency
    {
        public virtual Task<IdentitySession> CreateAsync(string sessionId, string device, string deviceInfo, Guid userId, Guid? tenantId,
            string clientId, string ipAddresses, bool setLastAccessed = false)
        {
            return identitySessionRepository.InsertAsync(new IdentitySession
            {
                Id = Guid.NewGuid(),
                SessionId = sessionId,
                Device = device,
                DeviceInfo = deviceInfo,
                UserId = userId,
                TenantId = tenantId,
                ClientId = clientId,
                IpAddresses = ipAddresses,
                SignedIn = DateTime.Now,
                LastAccessed = setLastAccessed ? DateTime.Now : null
            });
        }

        public virtual Task UpdateAsync(IdentitySession session) => identitySessionRepository.UpdateAsync(session);

        /// <summary>The stored session with the cached access data applied, or null when no session has the id.</summary>
        public virtual async Task<IdentitySession?> UpdateSessionFromCacheAsync(string sessionId, IdentitySessionCacheItem sessionCacheItem)
        {
            var session = await identitySessionRepository.FindAsync(s => s.SessionId == sessionId);
            return session == null ? null : await UpdateSessionFromCacheAsync(session, sessionCacheItem);
        }

        protected virtual async Task<IdentitySession> UpdateSessionFromCacheAsync(IdentitySession session, IdentitySessionCacheItem? sessionCacheItem = null)
        {
            if (sessionCacheItem != null && await UpdateSessionFromCacheItemAsync(session, sessionCacheItem))
            {
                await identitySessionRepository.UpdateAsync(session);
            }

            return session;
        }

        protected virtual Task<bool> UpdateSessionFromCacheItemAsync(IdentitySession session, IdentitySessionCacheItem sessionCacheItem)
        {
            var changed = false;
            if (sessionCacheItem.LastAccessed.HasValue && sessionCacheItem.LastAccessed != session.LastAccessed)
            {
                session.LastAccessed = sessionCacheItem.LastAccessed;
                changed = true;
            }

            var ipAddresses = session.IpAddresses?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];
            if (!string.IsNullOrWhiteSpace(sessionCacheItem.IpAddress) && !ipAddresses.Contains(sessionCacheItem.IpAddress))
            {
                session.IpAddresses = string.Join(',', ipAddresses.Append(sessionCacheItem.IpAddress));
                changed = true;
            }

            return Task.FromResult(changed);
        }
    }

    /// <summary>
    /// This DTO carries no validation attributes, unlike ABP's, which requires UserName, Email and
    /// Password.
    /// </summary>
    public class IdentityUserCreateDto
    {
        public string UserName { get; set; } = null!;
        public string Email { get; set; } = null!;
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public bool EmailConfirmed { get; set; }
        public bool IsActive { get; set; }
        public bool LockoutEnabled { get; set; }
        public bool ShouldChangePasswordOnNextLogin { get; set; }
        public string[]? RoleNames { get; set; }
        public Guid[]? OrganizationUnitIds { get; set; }
        public string Password { get; set; } = null!;
    }

    /// <summary>
    /// This DTO and the next two have no members, while ABP's carry the user's fields and, for the
    /// list input, a filter with paging and sorting.
    /// </summary>
    public class IdentityUserUpdateDto
    {
    }

    public class IdentityUserDto
    {
    }

    public class GetIdentityUsersInput
    {
    }

    public class OrganizationUnitDto
    {
    }

    public class OrganizationUnitWithDetailsDto
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public DateTime CreationTime { get; set; }
    }
}

namespace Volo.Abp.Identity.Session
{
    public class IdentitySessionCheckerOptions
    {
    }

    /// <summary>
    /// A session id is valid while a stored session has it; each check records the access on it and
    /// in the cache.
    /// </summary>
    public class IdentitySessionChecker(
        IOptions<AbpClaimsPrincipalFactoryOptions> abpClaimsPrincipalFactoryOption,
        IdentitySessionManager identitySessionManager,
        IDistributedCache<IdentitySessionCacheItem> cache,
        IClock clock,
        IWebClientInfoProvider webClientInfoProvider,
        IOptions<IdentitySessionCheckerOptions> options) : ITransientDependency
    {
        public virtual async Task<bool> IsValidateAsync(string sessionId)
        {
            var sessionCacheItem = await cache.GetAsync(sessionId) ?? new IdentitySessionCacheItem();
            sessionCacheItem.LastAccessed = clock.Now;
            sessionCacheItem.IpAddress = webClientInfoProvider.ClientIpAddress;
            if (await identitySessionManager.UpdateSessionFromCacheAsync(sessionId, sessionCacheItem) == null)
            {
                return false;
            }

            await cache.SetAsync(sessionId, sessionCacheItem);
            return true;
        }
    }
}
