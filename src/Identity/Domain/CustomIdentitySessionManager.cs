/*
 * Puts the framework's identity session manager behind the same configuration flag that the
 * session checker reads. Each override without a token forwards to a cancellable overload. When
 * the flag is off, that overload logs that session handling is disabled and returns a fixed result
 * without touching the base class. Otherwise it calls the base implementation and wraps the wait
 * in WaitAsync. With sessions disabled no session is created, updated or refreshed from the cache,
 * so callers must cope with null sessions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Constants;
using OBSAVIK.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.Identity;
using Volo.Abp.Settings;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace OBSAVIK.Identity.Domain;

public class CustomIdentitySessionManager(
    ILogger<CustomIdentitySessionManager> logger,
    IIdentitySessionRepository identitySessionRepository,
    ICurrentUser currentUser,
    IDistributedCache<IdentitySessionCacheItem> cache,
    IUnitOfWorkManager unitOfWorkManager,
    ISettingProvider settingProvider,
    IdentityDynamicClaimsPrincipalContributorCache identityDynamicClaimsPrincipalContributorCache,
    IConfiguration configuration)
    : IdentitySessionManager(
        identitySessionRepository,
        currentUser,
        cache,
        unitOfWorkManager,
        settingProvider,
        identityDynamicClaimsPrincipalContributorCache)
{
    private readonly ILogger<CustomIdentitySessionManager> _logger = logger;
    private readonly IConfiguration _configuration = configuration;
    
    private bool? _enabled;
    /// <summary>
    /// Evaluated lazily once per instance and then fixed for the lifetime of this object. A missing
    /// key defaults to true, so sessions are managed unless the setting is explicitly false.
    /// </summary>
    public bool Enabled => _enabled ??= _configuration
        .GetValue<bool>(ConfigurationKeys.IdentitySessionCheckIsEnabled, true);

    public override async Task<IdentitySession> CreateAsync(
        string sessionId,
        string device,
        string deviceInfo,
        Guid userId,
        Guid? tenantId,
        string clientId,
        string ipAddresses,
        bool setLastAccessed = false)
    {
        return await CreateAsync(sessionId, device, deviceInfo, userId, tenantId, clientId, ipAddresses, setLastAccessed,
            CancellationToken.None);
    }
    
    /// <summary>
    /// Every cancellable overload below follows this pattern: check the flag first, then delegate,
    /// so the base class is never reached while disabled.
    /// </summary>
    public virtual async Task<IdentitySession> CreateAsync(
        string sessionId,
        string device,
        string deviceInfo,
        Guid userId,
        Guid? tenantId,
        string clientId,
        string ipAddresses,
        bool setLastAccessed,
        CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            SharedKernelLogMessages.IdentitySessionDisabled(_logger, nameof(CreateAsync));
            // Callers get null here, not a session, whenever the flag is off.
            return null!;
        }

        // The cancellation token only abandons the wait; the base creation keeps running and may
        // still complete.
        return await base.CreateAsync(sessionId, device, deviceInfo, userId, tenantId, clientId, ipAddresses,
                setLastAccessed)
            .WaitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public override async Task UpdateAsync(
        IdentitySession session)
    {
        await UpdateAsync(session, CancellationToken.None);
    }
    
    public virtual async Task UpdateAsync(
        IdentitySession session,
        CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            SharedKernelLogMessages.IdentitySessionDisabled(_logger, nameof(UpdateAsync));
            return;
        }

        await base.UpdateAsync(session).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task<IdentitySession?> UpdateSessionFromCacheAsync(
        string sessionId,
        IdentitySessionCacheItem sessionCacheItem)
    {
        return await UpdateSessionFromCacheAsync(sessionId, sessionCacheItem, CancellationToken.None);
    }
    
    public virtual async Task<IdentitySession?> UpdateSessionFromCacheAsync(
        string sessionId,
        IdentitySessionCacheItem sessionCacheItem,
        CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            SharedKernelLogMessages.IdentitySessionDisabled(_logger, nameof(UpdateSessionFromCacheAsync));
            return null;
        }

        return await base.UpdateSessionFromCacheAsync(sessionId, sessionCacheItem).WaitAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The default null cache item is passed through unchanged to the cancellable overload.
    /// </summary>
    protected override async Task<IdentitySession> UpdateSessionFromCacheAsync(
        IdentitySession session,
        IdentitySessionCacheItem sessionCacheItem = null)
    {
        return await UpdateSessionFromCacheAsync(session, sessionCacheItem, CancellationToken.None);
    }

    protected virtual async Task<IdentitySession> UpdateSessionFromCacheAsync(
        IdentitySession session,
        IdentitySessionCacheItem sessionCacheItem,
        CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            // The suffix tells this protected overload apart from the public one in the log, since
            // both share one method name.
            SharedKernelLogMessages.IdentitySessionDisabled(_logger, nameof(UpdateSessionFromCacheAsync) + "(overload)");
            return null;
        }

        try
        {
            // Any failure of the base refresh lands in the catch below, including the cancellation
            // raised by WaitAsync.
            return await base.UpdateSessionFromCacheAsync(session, sessionCacheItem).WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged with the user id rather than rethrown, so a cache or store problem does not
            // fail the call. The session object passed in is returned as the result.
            SharedKernelLogMessages.IdentitySessionCacheUpdateFailed(_logger, session.UserId, ex);
            return session;
        }
    }

    protected override async Task<bool> UpdateSessionFromCacheItemAsync(
        IdentitySession session,
        IdentitySessionCacheItem sessionCacheItem)
    {
        return await UpdateSessionFromCacheItemAsync(session, sessionCacheItem, CancellationToken.None);
    }

    protected virtual async Task<bool> UpdateSessionFromCacheItemAsync(
        IdentitySession session,
        IdentitySessionCacheItem sessionCacheItem,
        CancellationToken cancellationToken)
    {
        if (!Enabled)
        {
            SharedKernelLogMessages.IdentitySessionDisabled(_logger, nameof(UpdateSessionFromCacheItemAsync));
            // Returns true while disabled, unlike the null returned by the other disabled paths.
            return true;
        }

        return await base.UpdateSessionFromCacheItemAsync(session, sessionCacheItem).WaitAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
