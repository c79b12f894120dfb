/*
 * Each partial method gets its body from the logging source generator, which checks that the level
 * is enabled before formatting anything. Placeholders such as {UserId} become named structured-log
 * fields, filled from the parameters with matching names. The first two methods take the logger as
 * a plain argument, and the last two are extension methods on ILogger.
 */
using System;
using Microsoft.Extensions.Logging;

namespace OBSAVIK.Logging;

/// <summary>
/// Source-generated log messages of the identity session switch and the Excel import; event ids 1700
/// to 1703.
/// </summary>
internal static partial class SharedKernelLogMessages
{
    [LoggerMessage(
        EventId = 1700,
        Level = LogLevel.Debug,
        Message = "Identity session tracking is disabled; {Method} did nothing.")]
    public static partial void IdentitySessionDisabled(ILogger logger, string method);

    /// <summary>
    /// The template does not name the exception; the generator attaches it to the log entry
    /// instead.
    /// </summary>
    [LoggerMessage(
        EventId = 1701,
        Level = LogLevel.Warning,
        Message = "Updating the identity session from cache failed for user {UserId}.")]
    public static partial void IdentitySessionCacheUpdateFailed(ILogger logger, Guid userId, Exception exception);

    [LoggerMessage(
        EventId = 1702,
        Level = LogLevel.Information,
        Message = "Excel import job {JobName} enqueued. ProcessId={ProcessId}")]
    public static partial void ExcelImportJobEnqueued(this ILogger logger, string jobName, string processId);

    [LoggerMessage(
        EventId = 1703,
        Level = LogLevel.Warning,
        Message = "No background jobs service is registered; the Excel import file was stored but no job was enqueued.")]
    public static partial void BackgroundJobsServiceNotRegistered(this ILogger logger);
}
