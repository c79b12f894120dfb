namespace OBSAVIK.Constants;

/// <summary>
/// Constants for cache key patterns and operations
/// </summary>
internal static class CachePatterns
{
    /// <summary>
    /// Wildcard character used in Redis patterns
    /// </summary>
    public const string Wildcard = "*";

    /// <summary>
    /// The equals separator used in cache keys for value serialization
    /// </summary>
    public const string EqualsSeparator = "=";
}
