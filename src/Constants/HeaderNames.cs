/*
 * Custom request header names. The cache invalidation middleware reads the three invalidation
 * headers after the response has been produced.
 */
namespace OBSAVIK.Constants;

/// <summary>
/// Custom HTTP header names
/// </summary>
internal static class HeaderNames
{
    public const string BypassCache = "X-Bypass-Cache";
    public const string CompressionEnabled = "X-Compression-Enabled";

    // Cache Invalidation
    public const string InvalidateCachePattern = "X-Invalidate-Cache-Pattern";
    public const string InvalidateCacheEntity = "X-Invalidate-Cache-Entity";
    public const string InvalidateCacheKind = "X-Invalidate-Cache-Kind";
}
