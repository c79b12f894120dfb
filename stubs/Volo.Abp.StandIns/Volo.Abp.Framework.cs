// Stand-in for small ABP packages that are not served here: Volo.Abp.Auditing, .BackgroundJobs,
// .Threading, .Timing, .Guids, .Uow, .Security, .Users, .Settings and .EventBus. Plain code with the
// members this project calls, registered by convention. Not ABP itself.

using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Auditing
{
    /// <summary>
    /// Supplies minimal ABP services: request cancellation, a local clock, random GUIDs, a unit of
    /// work that only tracks scope and completion, and a current user read from claims.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property)]
    public class DisableAuditingAttribute : Attribute
    {
    }
}

namespace Volo.Abp.BackgroundJobs
{
    public enum BackgroundJobPriority
    {
    }
}

namespace Volo.Abp.Threading
{
    public interface ICancellationTokenProvider
    {
        CancellationToken Token { get; }
    }

    /// <summary>The current request's RequestAborted, or none outside a request.</summary>
    public class HttpContextCancellationTokenProvider(IHttpContextAccessor httpContextAccessor) : ICancellationTokenProvider, ITransientDependency
    {
        public CancellationToken Token => httpContextAccessor.HttpContext?.RequestAborted ?? CancellationToken.None;
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock, ISingletonDependency
    {
        /// <summary>
        /// This is always local time because no clock options are read, whereas ABP's Clock returns
        /// UTC when AbpClockOptions.Kind is Utc.
        /// </summary>
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Uow
{
    public interface IUnitOfWork : IDisposable
    {
        bool IsCompleted { get; }
        Task CompleteAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork? Current { get; }
        IUnitOfWork Reserve(string reservationName);
    }

    /// <summary>
    /// Repositories here save at once, so a unit of work only marks the scope of a request and
    /// whether it completed.
    /// </summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private readonly AsyncLocal<IUnitOfWork?> _current = new();

        public IUnitOfWork? Current => _current.Value;

        /// <summary>
        /// The name is ignored and the unit becomes Current at once, while ABP keeps a reserved
        /// unit out of Current until it is begun by that name and also skips completed units.
        /// </summary>
        public IUnitOfWork Reserve(string reservationName)
        {
            var unitOfWork = new UnitOfWork(_current.Value, previous => _current.Value = previous);
            _current.Value = unitOfWork;
            return unitOfWork;
        }

        private sealed class UnitOfWork(IUnitOfWork? outer, Action<IUnitOfWork?> restore) : IUnitOfWork
        {
            public bool IsCompleted { get; private set; }

            public Task CompleteAsync(CancellationToken cancellationToken = default)
            {
                IsCompleted = true;
                return Task.CompletedTask;
            }

            public void Dispose() => restore(outer);
        }
    }
}

namespace Volo.Abp.Security.Claims
{
    public class AbpClaimsPrincipalFactoryOptions
    {
    }

    public class AbpDynamicClaimCacheItem
    {
    }

    public interface ICurrentPrincipalAccessor
    {
        ClaimsPrincipal? Principal { get; }
        IDisposable Change(ClaimsPrincipal principal);
    }

    /// <summary>The principal set by Change, else the current request's user.</summary>
    public class HttpContextCurrentPrincipalAccessor(IHttpContextAccessor httpContextAccessor) : ICurrentPrincipalAccessor, ISingletonDependency
    {
        private readonly AsyncLocal<ClaimsPrincipal?> _changed = new();

        public ClaimsPrincipal? Principal => _changed.Value ?? httpContextAccessor.HttpContext?.User;

        public IDisposable Change(ClaimsPrincipal principal)
        {
            var previous = _changed.Value;
            _changed.Value = principal;
            return new DisposeAction(() => _changed.Value = previous);
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }
        string[] Roles { get; }
        Claim? FindClaim(string claimType);
    }

    public class CurrentUser(ICurrentPrincipalAccessor principalAccessor) : ICurrentUser, ITransientDependency
    {
        public Guid? Id => Guid.TryParse((FindClaim(ClaimTypes.NameIdentifier) ?? FindClaim("sub"))?.Value, out var id) ? id : null;

        public string[] Roles => principalAccessor.Principal?.Claims
            .Where(c => c.Type is ClaimTypes.Role or "role")
            .Select(c => c.Value)
            .Distinct()
            .ToArray() ?? [];

        public Claim? FindClaim(string claimType) => principalAccessor.Principal?.FindFirst(claimType);
    }
}

namespace Volo.Abp.Settings
{
    /// <summary>Only passed through to base constructors here.</summary>
    public interface ISettingProvider
    {
    }

    public class NullSettingProvider : ISettingProvider, ITransientDependency
    {
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    /// <summary>Only passed through to base constructors here.</summary>
    public interface IDistributedEventBus
    {
    }

    public class NullDistributedEventBus : IDistributedEventBus, ITransientDependency
    {
    }
}
