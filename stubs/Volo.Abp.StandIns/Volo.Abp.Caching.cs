// Stand-in for ABP's Volo.Abp.Caching package (not served here): a typed distributed cache over
// Microsoft's IDistributedCache, values as JSON. Plain code, not ABP itself.

using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem?> GetAsync(string key, CancellationToken token = default);
        Task SetAsync(string key, TCacheItem value, CancellationToken token = default);
    }

    public class DistributedCache<TCacheItem>(IDistributedCache cache) : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private static string Normalize(string key) => $"{typeof(TCacheItem).FullName}:{key}";

        public async Task<TCacheItem?> GetAsync(string key, CancellationToken token = default)
        {
            var bytes = await cache.GetAsync(Normalize(key), token);
            return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
        }

        public Task SetAsync(string key, TCacheItem value, CancellationToken token = default) =>
            cache.SetAsync(Normalize(key), JsonSerializer.SerializeToUtf8Bytes(value), new DistributedCacheEntryOptions(), token);
    }

    public class AbpCachingModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddMemoryCache();
            context.Services.AddDistributedMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
        }
    }
}
