/*
 * Source-generated logging methods for the steps of cache invalidation, declared as partial
 * methods that the LoggerMessage generator implements. Each method has its own fixed event id,
 * from 8003 through 8011, a fixed level and a message template. The template's placeholders are
 * bound by name to the parameters that follow the logger. Entries that report a skipped or
 * degraded step, such as a provider that cannot clear or a failed Redis pattern match, are logged
 * as warnings rather than errors.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Caches;

internal static partial class CacheInvalidationLogs
{
    /// <summary>
    /// Kind is nullable here and in InvalidatingCacheByPattern, but it is a required string in
    /// ClearingAllCachedItemsForKind.
    /// </summary>
    [LoggerMessage(EventId = 8003, Level = LogLevel.Information, Message = "Cache invalidation triggered by entity type name: {EntityTypeName}, Kind: {Kind}")]
    public static partial void CacheInvalidationTriggeredByEntityName(ILogger logger, string entityTypeName, string? kind);
    [LoggerMessage(EventId = 8004, Level = LogLevel.Information, Message = "Triggering final pattern invalidation. Pattern: {Pattern}")]
    public static partial void TriggeringFinalPatternInvalidation(ILogger logger, string pattern);
    [LoggerMessage(EventId = 8005, Level = LogLevel.Information, Message = "No type found for entity type name: {EntityTypeName}")]
    public static partial void NoTypeFoundForEntityTypeName(ILogger logger, string entityTypeName);
    [LoggerMessage(EventId = 8006, Level = LogLevel.Information, Message = "Clearing all cached items for cache kind: {Kind}")]
    public static partial void ClearingAllCachedItemsForKind(ILogger logger, string kind);
    [LoggerMessage(EventId = 8007, Level = LogLevel.Warning, Message = "Cannot clear standard distributed cache - provider does not support it")]
    public static partial void CannotClearStandardDistributedCache(ILogger logger);
    [LoggerMessage(EventId = 8008, Level = LogLevel.Information, Message = "Invalidating cache by pattern: {Pattern}, Kind: {Kind}")]
    public static partial void InvalidatingCacheByPattern(ILogger logger, string pattern, string? kind);
    /// <summary>
    /// The template has no placeholder for the Exception parameter, so the generator attaches it to
    /// the entry as its exception.
    /// </summary>
    [LoggerMessage(EventId = 8009, Level = LogLevel.Error, Message = "Error invalidating cache.")]
    public static partial void ErrorInvalidatingCache(ILogger logger, Exception ex);
    [LoggerMessage(EventId = 8010, Level = LogLevel.Warning, Message = "Cannot execute Redis command with pattern: {Pattern}")]
    public static partial void CannotExecuteRedisCommand(ILogger logger, string pattern);
    [LoggerMessage(EventId = 8011, Level = LogLevel.Warning, Message = "Error using Redis pattern matching, falling back to manual pattern: {Message}")]
    public static partial void ErrorUsingRedisPatternMatching(ILogger logger, string message);
}
