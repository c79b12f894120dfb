/*
 * Defines ILogger extension methods for cache invalidation events: requests by pattern, by entity
 * type and for a full flush, a failure with its pattern, and middleware triggered by, or failing
 * on, invalidation headers. Each method has a fixed event id from 1043 to 1048 and a fixed level,
 * and the LoggerMessage generator supplies bodies that fill the named placeholders from the
 * parameters.
 */
using System;
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Caches;

/// <summary>
/// High-performance compile-time source-generated logging methods for cache invalidation.
/// </summary>
internal static partial class CacheInvalidationLogs
{
  [LoggerMessage(
    EventId = 1043,
    Level = LogLevel.Information,
    Message = "Cache invalidation by pattern requested. Pattern={Pattern}, Kind={Kind}")]
  public static partial void CacheInvalidationByPatternRequested(this ILogger logger, string pattern, string kind);

  [LoggerMessage(
    EventId = 1044,
    Level = LogLevel.Information,
    Message = "Cache invalidation by entity requested. EntityTypeName={EntityTypeName}, Kind={Kind}")]
  public static partial void CacheInvalidationByEntityRequested(this ILogger logger, string entityTypeName, string kind);

  [LoggerMessage(
    EventId = 1045,
    Level = LogLevel.Information,
    Message = "Full OBSAVIK cache flush requested.")]
  public static partial void CacheFlushAllRequested(this ILogger logger);

  /// <summary>
  /// The Exception parameter is not a placeholder, so the generator attaches it to the log entry as
  /// its exception instead of formatting it into the message.
  /// </summary>
  [LoggerMessage(
    EventId = 1046,
    Level = LogLevel.Error,
    Message = "Cache invalidation failed. Pattern={Pattern}")]
  public static partial void CacheInvalidationFailed(this ILogger logger, string pattern, Exception exception);

  [LoggerMessage(
    EventId = 1047,
    Level = LogLevel.Information,
    Message = "Cache invalidation middleware triggered via header. Pattern={Pattern}, Kind={Kind}")]
  public static partial void CacheInvalidationMiddlewareTriggered(this ILogger logger, string pattern, string kind);

  /// <summary>
  /// Warning level, not Error, and no pattern is available here, so only the exception is logged.
  /// </summary>
  [LoggerMessage(
    EventId = 1048,
    Level = LogLevel.Warning,
    Message = "Cache invalidation middleware encountered an error processing invalidation headers.")]
  public static partial void CacheInvalidationMiddlewareError(this ILogger logger, Exception exception);
}
