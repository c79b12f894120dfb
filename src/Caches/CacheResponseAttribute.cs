using System;

namespace OBSAVIK.Caches;

/// <summary>
/// Marks a method whose result CachedResponseInterceptor caches; the properties are the cache options.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class CacheResponseAttribute : Attribute, ICacheOptions
{
    public CacheKind Kind { get; set; }
    public Type EntityType { get; set; } = null!;
    public string CacheKey { get; set; } = null!;
    public Func<object[], string> CacheKeyGenerator { get; set; } = null!;
    public bool IsEntity { get; set; }
    public bool IsIdentityUser { get; set; }
    public TimeSpan? MemoryExpiry { get; set; }
    public TimeSpan? DistributedExpiry { get; set; }
    public bool UseRawKey { get; set; }
}
