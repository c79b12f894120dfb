/*
 * Caches the result of an async factory in the memory, distributed or hybrid cache: on a hit the
 * cached value is returned, on a miss the factory runs and its value is stored unless shouldStore
 * returns false. Each cache is resolved from the service provider on every call. Whenever a value
 * is stored, its key is written to the static StoredKeys map of its kind, which
 * CacheInvalidationService reads and prunes. That map lives in this process only, so entries
 * another process put into a shared cache are not in it.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace OBSAVIK.Caches;

/// <summary>
/// Get-or-store helpers over the three cache kinds. None of the caches can list its keys, so each
/// helper records the keys it stored (the key as generated, mapped to the key in the cache) per kind;
/// CacheInvalidationService matches its patterns against these records.
/// </summary>
public static class CacheExtensions
{
    /// <summary>
    /// The outer key is the cache kind; the inner map goes from the key as generated to the key in
    /// the cache, the two differing only for hashed distributed keys.
    /// </summary>
    internal static readonly ConcurrentDictionary<CacheKind, ConcurrentDictionary<string, string>> StoredKeys = new();

    /// <summary>
    /// GetOrAdd creates an empty map on first use, so a kind with nothing stored still yields an
    /// empty map, not null.
    /// </summary>
    internal static ConcurrentDictionary<string, string> GetStoredKeys(CacheKind kind) =>
        StoredKeys.GetOrAdd(kind, _ => new ConcurrentDictionary<string, string>());

    public static class MemoryCache
    {
        public static async Task<T> GetOrStoreCacheAsync<T>(
            IServiceProvider serviceProvider,
            string key,
            Func<Task<T>> factory,
            TimeSpan? expiry,
            Func<T, bool>? shouldStore,
            CancellationToken cancellationToken)
        {
            var cache = serviceProvider.GetRequiredService<IMemoryCache>();
            // The generic TryGetValue counts an entry of another type as a miss, so such an entry
            // is replaced below.
            if (cache.TryGetValue(key, out T? cached))
            {
                return cached!;
            }

            var value = await factory();
            // A null shouldStore yields null, which is not false, so the value is stored; only an
            // explicit false skips storing.
            if (shouldStore?.Invoke(value) != false)
            {
                // A null expiry sets no absolute expiration, so the entry stays until it is
                // removed or evicted.
                cache.Set(key, value, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiry });
                GetStoredKeys(CacheKind.Memory)[key] = key;
            }

            return value;
        }
    }

    public static class DistributedCache
    {
        /// <summary>
        /// The key is stored as its SHA-256 hash, so any generated key fits the provider's limits.
        /// </summary>
        public static Task<T> GetOrStoreCacheAsync<T>(
            IServiceProvider serviceProvider,
            string key,
            Func<Task<T>> factory,
            TimeSpan? expiry,
            Func<T, bool>? shouldStore,
            CancellationToken cancellationToken) =>
            GetOrStoreAsync(serviceProvider, key, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))),
                factory, expiry, shouldStore, cancellationToken);

        public static Task<T> GetOrStoreUnhashedCacheAsync<T>(
            IServiceProvider serviceProvider,
            string key,
            Func<Task<T>> factory,
            TimeSpan? expiry,
            Func<T, bool>? shouldStore,
            CancellationToken cancellationToken) =>
            GetOrStoreAsync(serviceProvider, key, key, factory, expiry, shouldStore, cancellationToken);

        private static async Task<T> GetOrStoreAsync<T>(
            IServiceProvider serviceProvider,
            string key,
            string storedKey,
            Func<Task<T>> factory,
            TimeSpan? expiry,
            Func<T, bool>? shouldStore,
            CancellationToken cancellationToken)
        {
            var cache = serviceProvider.GetRequiredService<IDistributedCache>();
            var cached = await cache.GetAsync(storedKey, cancellationToken);
            if (cached != null)
            {
                // A stored null is serialized as the bytes of JSON null, so it is a hit that
                // returns default.
                return JsonSerializer.Deserialize<T>(cached)!;
            }

            var value = await factory();
            if (shouldStore?.Invoke(value) != false)
            {
                // The value is serialized as T, so members that only a derived runtime type has
                // are not written.
                await cache.SetAsync(storedKey, JsonSerializer.SerializeToUtf8Bytes(value),
                    new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiry }, cancellationToken);
                GetStoredKeys(CacheKind.Distributed)[key] = storedKey;
            }

            return value;
        }
    }

    public static class HybridCache
    {
        /// <summary>
        /// The memory expiry applies to the local level, the distributed expiry to the whole entry.
        /// </summary>
        public static async Task<T> GetOrStoreCacheAsync<T>(
            IServiceProvider serviceProvider,
            string key,
            Func<Task<T>> factory,
            TimeSpan? memoryExpiry,
            TimeSpan? distributedExpiry,
            Func<T, bool>? shouldStore,
            CancellationToken cancellationToken)
        {
            var cache = serviceProvider.GetRequiredService<Microsoft.Extensions.Caching.Hybrid.HybridCache>();
            // GetOrCreateAsync does not tell whether the factory ran, so the closure sets this
            // flag; a value read from the cache leaves it false and is neither removed nor
            // recorded again.
            var created = false;
            // Expiration falls back to memoryExpiry: with one minute and a null distributed
            // expiry, both levels expire after one minute.
            var value = await cache.GetOrCreateAsync(
                key,
                async _ =>
                {
                    created = true;
                    return await factory();
                },
                new HybridCacheEntryOptions { LocalCacheExpiration = memoryExpiry, Expiration = distributedExpiry ?? memoryExpiry },
                cancellationToken: cancellationToken);

            if (created)
            {
                // No skip-store option is passed, so an unwanted value is removed after
                // GetOrCreateAsync has stored it.
                if (shouldStore?.Invoke(value) == false)
                {
                    await cache.RemoveAsync(key, cancellationToken);
                }
                else
                {
                    GetStoredKeys(CacheKind.Hybrid)[key] = key;
                }
            }

            return value;
        }
    }
}
