/*
 * Removes cache entries by matching the generated keys recorded in CacheExtensions.StoredKeys,
 * since none of the caches can be asked for its keys. A pattern becomes an anchored regex, and
 * every recorded key of the chosen kinds that matches is removed from its cache and then from the
 * record, with the count returned. Invalidation by entity type name finds the type among the
 * loaded assemblies and widens its short name into a pattern; flushing all removes every recorded
 * key. Failures during removal are logged and reported as Succeeded = false instead of thrown.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OBSAVIK.Constants;
using OBSAVIK.Contracts.CacheInvalidation;
using Volo.Abp.DependencyInjection;

namespace OBSAVIK.Caches;

/// <summary>
/// Removes cached responses whose keys, as CacheExtensions recorded them, match a pattern in which
/// "*" stands for any text.
/// </summary>
public class CacheInvalidationService(IServiceProvider serviceProvider, ILogger<CacheInvalidationService> logger)
    : ICacheInvalidationService, ITransientDependency
{
    public virtual async Task<CacheInvalidationResult> InvalidateByPatternAsync(string pattern, CacheKind? kind = null, CancellationToken cancellationToken = default)
    {
        logger.CacheInvalidationByPatternRequested(pattern, kind?.ToString() ?? "All");
        CacheInvalidationLogs.InvalidatingCacheByPattern(logger, pattern, kind?.ToString());
        // Escaping first keeps characters such as . or + literal, then the escaped wildcard
        // becomes .*: "Svc:Get:*" gives ^Svc:Get:.*$, which matches "Svc:Get:id=5" but not
        // "X:Svc:Get:id=5".
        var regex = new Regex("^" + Regex.Escape(pattern).Replace(Regex.Escape(CachePatterns.Wildcard), ".*") + "$");
        try
        {
            var removed = 0;
            // A null kind means every CacheKind value.
            foreach (var cacheKind in kind.HasValue ? [kind.Value] : Enum.GetValues<CacheKind>())
            {
                // Matching uses the generated key, so patterns also work for distributed entries
                // kept under a hash; removing from the record while enumerating it is allowed for
                // ConcurrentDictionary.
                foreach (var (key, storedKey) in CacheExtensions.GetStoredKeys(cacheKind).Where(x => regex.IsMatch(x.Key)))
                {
                    await RemoveAsync(cacheKind, key, storedKey, cancellationToken);
                    // The count is of records removed, so an entry that already expired in the
                    // cache but is still recorded is counted too.
                    removed++;
                }
            }

            return new CacheInvalidationResult { Succeeded = true, RemovedCount = removed };
        }
        catch (Exception ex)
        {
            // Entries removed before the failure stay removed, though the result carries no count.
            logger.CacheInvalidationFailed(pattern, ex);
            return new CacheInvalidationResult { Succeeded = false };
        }
    }

    public virtual async Task<CacheInvalidationResult> InvalidateByEntityTypeNameAsync(string entityTypeName, CacheKind? kind = null, CancellationToken cancellationToken = default)
    {
        logger.CacheInvalidationByEntityRequested(entityTypeName, kind?.ToString() ?? "All");
        CacheInvalidationLogs.CacheInvalidationTriggeredByEntityName(logger, entityTypeName, kind?.ToString());

        // Only assemblies already loaded are searched, and when two namespaces share a short name
        // the first type found wins.
        var entityType = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(GetLoadableTypes)
            .FirstOrDefault(type => type.Name == entityTypeName || type.FullName == entityTypeName);
        if (entityType == null)
        {
            CacheInvalidationLogs.NoTypeFoundForEntityTypeName(logger, entityTypeName);
            return new CacheInvalidationResult { Succeeded = false };
        }

        // The short name is used even when a full name was given, and the wildcards on both sides
        // match it anywhere: OrganizationUnit also matches keys that start with
        // CustomOrganizationUnitAppService.
        var pattern = CachePatterns.Wildcard + entityType.Name + CachePatterns.Wildcard;
        CacheInvalidationLogs.TriggeringFinalPatternInvalidation(logger, pattern);
        return await InvalidateByPatternAsync(pattern, kind, cancellationToken);
    }

    public virtual async Task<CacheInvalidationResult> InvalidateAllAsync(CancellationToken cancellationToken = default)
    {
        logger.CacheFlushAllRequested();
        try
        {
            var removed = 0;
            foreach (var cacheKind in Enum.GetValues<CacheKind>())
            {
                CacheInvalidationLogs.ClearingAllCachedItemsForKind(logger, cacheKind.ToString());
                foreach (var (key, storedKey) in CacheExtensions.GetStoredKeys(cacheKind))
                {
                    await RemoveAsync(cacheKind, key, storedKey, cancellationToken);
                    removed++;
                }
            }

            return new CacheInvalidationResult { Succeeded = true, RemovedCount = removed };
        }
        catch (Exception ex)
        {
            CacheInvalidationLogs.ErrorInvalidatingCache(logger, ex);
            return new CacheInvalidationResult { Succeeded = false };
        }
    }

    protected virtual async Task RemoveAsync(CacheKind kind, string key, string storedKey, CancellationToken cancellationToken)
    {
        switch (kind)
        {
            case CacheKind.Memory:
                serviceProvider.GetRequiredService<IMemoryCache>().Remove(storedKey);
                break;
            case CacheKind.Distributed:
                await serviceProvider.GetRequiredService<IDistributedCache>().RemoveAsync(storedKey, cancellationToken);
                break;
            case CacheKind.Hybrid:
                await serviceProvider.GetRequiredService<HybridCache>().RemoveAsync(storedKey, cancellationToken);
                break;
        }

        // The record is dropped only after the cache removal succeeded, so a failed removal leaves
        // it for a later call.
        CacheExtensions.GetStoredKeys(kind).TryRemove(key, out _);
    }

    private static Type[] GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // A partly loadable assembly yields its loadable types; the null entries for the
            // others are skipped.
            return ex.Types.Where(type => type != null).ToArray()!;
        }
    }
}
