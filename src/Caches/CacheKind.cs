/*
 * Names the cache store that an entry or an invalidation filter applies to.
 */
using System;

namespace OBSAVIK.Caches;

public enum CacheKind
{
    Memory,
    Distributed,
    Hybrid
}
