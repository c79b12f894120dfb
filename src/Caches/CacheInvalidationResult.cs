namespace OBSAVIK.Caches;

/// <summary>
/// What one invalidation call did: how many cached entries it removed, and whether it succeeded.
/// </summary>
public class CacheInvalidationResult
{
    public bool Succeeded { get; init; }
    public int RemovedCount { get; init; }
}
