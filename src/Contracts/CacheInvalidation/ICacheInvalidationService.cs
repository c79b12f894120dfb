/*
 * Contract for removing cached entries by key pattern, by entity type name, or all at once. The
 * first two may be limited to one CacheKind. Each returns a CacheInvalidationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Caches;

namespace OBSAVIK.Contracts.CacheInvalidation;

public interface ICacheInvalidationService
{
    Task<CacheInvalidationResult> InvalidateByPatternAsync(string pattern, CacheKind? kind = null, CancellationToken cancellationToken = default);
    Task<CacheInvalidationResult> InvalidateByEntityTypeNameAsync(string entityTypeName, CacheKind? kind = null, CancellationToken cancellationToken = default);
    Task<CacheInvalidationResult> InvalidateAllAsync(CancellationToken cancellationToken = default);
}
