/*
 * Settings for one cache: the store kind, the key or a key-building function, entity flags, and
 * separate optional expiries for the memory and distributed stores.
 */
using System;

namespace OBSAVIK.Caches;


public interface ICacheOptions
{
    CacheKind Kind { get; set; }
    Type EntityType { get; set; }
    string CacheKey { get; set; }
    Func<object[], string> CacheKeyGenerator { get; set; }
    bool IsEntity { get; set; }
    bool IsIdentityUser { get; set; }
    TimeSpan? MemoryExpiry { get; set; }
    TimeSpan? DistributedExpiry { get; set; } 
    bool UseRawKey { get; set; }
}
