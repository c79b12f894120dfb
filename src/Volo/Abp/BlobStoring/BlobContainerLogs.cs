/*
 * Declares strongly typed logging helpers for blob storage as `ILogger` extension methods. The
 * Microsoft.Extensions.Logging source generator writes each body from its `LoggerMessage`
 * attribute. Each parameter binds by name to the placeholder of the same name in its message
 * template, so renaming one side alone makes the generator report an error. Event IDs 1049 and
 * 1075–1079 record outcomes such as timeouts, failures, cancellations and skips, while 1600–1622
 * trace the steps of the save, get, delete and length-checking flows. The methods share no state
 * and need no call order.
 */
using Microsoft.Extensions.Logging;
using System;
using Volo.Abp.Content;
using System.Diagnostics;
using Polly;

namespace Volo.Abp.BlobStoring;

public static partial class BlobContainerLogs
{
    /// <summary>
    /// Timeouts are logged at Error, the same level as failures, but under their own event ID. For
    /// example, elapsedMs of 1500 prints as "after 1500ms".
    /// </summary>
    [LoggerMessage(
        EventId = 1049,
        Level = LogLevel.Error,
        Message = "BlobStorage: {OperationName} TIMEOUT for '{BlobName}' after {ElapsedMs}ms")]
    public static partial void BlobStorageOperationTimeout(
        this ILogger logger,
        string operationName,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// The trailing `Exception` parameter has no placeholder. The generator attaches it to the log
    /// entry as its exception instead of formatting it into the message, so the stack trace stays
    /// available to sinks.
    /// </summary>
    [LoggerMessage(
        EventId = 1075,
        Level = LogLevel.Error,
        Message = "BlobStorage: {OperationName} FAILED for '{BlobName}' after {ElapsedMs}ms")]
    public static partial void BlobStorageOperationFailed(
        this ILogger logger,
        string operationName,
        string blobName,
        long elapsedMs,
        Exception exception);

    /// <summary>
    /// This has the same shape as the timeout entry but takes no exception. It reports a failure
    /// that was detected without any exception object to attach.
    /// </summary>
    [LoggerMessage(
        EventId = 1076,
        Level = LogLevel.Error,
        Message = "BlobStorage: {OperationName} silent failure for '{BlobName}' after {ElapsedMs}ms")]
    public static partial void BlobStorageSilentFailure(
        this ILogger logger,
        string operationName,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// Unlike the other outcome entries, this one has no OperationName and the message text names
    /// Save. A logged pair such as ExpectedLength=1024, PersistedLength=0 shows how far the stored
    /// blob differs from the input.
    /// </summary>
    [LoggerMessage(
        EventId = 1077,
        Level = LogLevel.Error,
        Message = "BlobStorage: Save integrity mismatch for '{BlobName}'. ExpectedLength={ExpectedLength}, PersistedLength={PersistedLength}, ElapsedMs={ElapsedMs}")]
    public static partial void BlobStorageIntegrityMismatch(
        this ILogger logger,
        string blobName,
        long expectedLength,
        long persistedLength,
        long elapsedMs);

    /// <summary>
    /// Cancellation sits one level below timeout and failure. A filter set to Error therefore drops
    /// canceled entries but keeps timeouts.
    /// </summary>
    [LoggerMessage(
        EventId = 1078,
        Level = LogLevel.Warning,
        Message = "BlobStorage: {OperationName} canceled for '{BlobName}' after {ElapsedMs}ms")]
    public static partial void BlobStorageOperationCanceled(
        this ILogger logger,
        string operationName,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// This Warning carries an exception even though its text describes a skip counted as success.
    /// The exception that triggered the skip stays attached for diagnosis.
    /// </summary>
    [LoggerMessage(
        EventId = 1079,
        Level = LogLevel.Warning,
        Message = "BlobStorage: SaveAsync skipped — blob '{BlobName}' already exists; treating as idempotent success ({ElapsedMs}ms)")]
    public static partial void BlobStorageAlreadyExists(
        this ILogger logger,
        string blobName,
        long elapsedMs,
        Exception exception);

    /// <summary>
    /// This begins the Debug-level trace series, which is emitted only when the logger's minimum
    /// level admits Debug. timeoutMs is a double, so fractional millisecond values print as given.
    /// </summary>
    [LoggerMessage(
        EventId = 1600,
        Level = LogLevel.Debug,
        Message = "BlobStorage: SaveAndVerifyAsync started for '{BlobName}'. OverrideExisting={OverrideExisting}, VerifyLength={VerifyLength}, TimeoutMs={TimeoutMs}")]
    public static partial void BlobStorageSaveStarted(
        this ILogger logger,
        string blobName,
        bool overrideExisting,
        bool verifyLength,
        double timeoutMs);

    /// <summary>
    /// expectedLength is nullable, so this step can be logged even when no expected length is
    /// available.
    /// </summary>
    [LoggerMessage(
        EventId = 1601,
        Level = LogLevel.Debug,
        Message = "BlobStorage: SaveAndVerifyAsync stream prepared for '{BlobName}'. ExpectedLength={ExpectedLength}")]
    public static partial void BlobStorageSaveStreamPrepared(
        this ILogger logger,
        string blobName,
        long? expectedLength);

    /// <summary>
    /// This is logged at Information and is separate from event 1606. The two names let the logs
    /// tell the inner SaveAsync completion apart from the whole SaveAndVerifyAsync flow.
    /// </summary>
    [LoggerMessage(
        EventId = 1602,
        Level = LogLevel.Information,
        Message = "BlobStorage: SaveAsync completed for '{BlobName}' in {ElapsedMs}ms")]
    public static partial void BlobStorageSaveSucceeded(
        this ILogger logger,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// This takes only the blob name, with no timing or sizes.
    /// </summary>
    [LoggerMessage(
        EventId = 1603,
        Level = LogLevel.Debug,
        Message = "BlobStorage: Save existence check passed for '{BlobName}'")]
    public static partial void BlobStorageSaveExistenceVerified(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This and 1605 bracket the length check, so a start with no matching pass in the log points
    /// at where the check stopped.
    /// </summary>
    [LoggerMessage(
        EventId = 1604,
        Level = LogLevel.Debug,
        Message = "BlobStorage: Save length verification started for '{BlobName}'")]
    public static partial void BlobStorageSaveLengthVerificationStarted(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This is the closing half of the 1604/1605 pair.
    /// </summary>
    [LoggerMessage(
        EventId = 1605,
        Level = LogLevel.Debug,
        Message = "BlobStorage: Save length verification passed for '{BlobName}'")]
    public static partial void BlobStorageSaveLengthVerificationPassed(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This is the Information-level completion for the full save flow. It is distinct from 1602,
    /// which covers the inner save.
    /// </summary>
    [LoggerMessage(
        EventId = 1606,
        Level = LogLevel.Information,
        Message = "BlobStorage: SaveAndVerifyAsync completed for '{BlobName}' in {ElapsedMs}ms")]
    public static partial void BlobStorageSaveAndVerifyCompleted(
        this ILogger logger,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// This is logged at Error with no exception attached; the message text itself names the two
    /// cases, a null stream or an unreadable one.
    /// </summary>
    [LoggerMessage(
        EventId = 1607,
        Level = LogLevel.Error,
        Message = "BlobStorage: SaveAndVerifyAsync invalid stream for '{BlobName}' (null or unreadable)")]
    public static partial void BlobStorageSaveInvalidStream(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This and 1609 record which way the input stream was handled: rewound when seekable, or noted
    /// as non-seekable.
    /// </summary>
    [LoggerMessage(
        EventId = 1608,
        Level = LogLevel.Debug,
        Message = "BlobStorage: SaveAndVerifyAsync rewinding stream for '{BlobName}'")]
    public static partial void BlobStorageSaveRewindingStream(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This is the non-seekable branch, the counterpart of 1608.
    /// </summary>
    [LoggerMessage(
        EventId = 1609,
        Level = LogLevel.Debug,
        Message = "BlobStorage: SaveAndVerifyAsync non-seekable stream for '{BlobName}'")]
    public static partial void BlobStorageSaveNonSeekableStream(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This starts the get series, 1610–1614. timeoutMs is a double here, as it is in 1600.
    /// </summary>
    [LoggerMessage(
        EventId = 1610,
        Level = LogLevel.Debug,
        Message = "BlobStorage: GetAndVerifyAsync started for '{BlobName}'. TimeoutMs={TimeoutMs}")]
    public static partial void BlobStorageGetStarted(
        this ILogger logger,
        string blobName,
        double timeoutMs);

    /// <summary>
    /// This is the Information-level completion of the inner GetAsync, with elapsed whole
    /// milliseconds.
    /// </summary>
    [LoggerMessage(
        EventId = 1611,
        Level = LogLevel.Information,
        Message = "BlobStorage: GetAsync completed for '{BlobName}' in {ElapsedMs}ms")]
    public static partial void BlobStorageGetSucceeded(
        this ILogger logger,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// An empty result is logged at Warning, not Error, and carries only the blob name.
    /// </summary>
    [LoggerMessage(
        EventId = 1612,
        Level = LogLevel.Warning,
        Message = "BlobStorage: Empty stream returned for '{BlobName}'")]
    public static partial void BlobStorageGetEmptyStream(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// The length is a non-nullable long. Pair this with 1614, which is logged when the stream is
    /// non-seekable.
    /// </summary>
    [LoggerMessage(
        EventId = 1613,
        Level = LogLevel.Debug,
        Message = "BlobStorage: GetAndVerifyAsync stream length for '{BlobName}' is {Length}")]
    public static partial void BlobStorageGetStreamLength(
        this ILogger logger,
        string blobName,
        long length);

    /// <summary>
    /// This is the non-seekable counterpart of 1613 in the get flow.
    /// </summary>
    [LoggerMessage(
        EventId = 1614,
        Level = LogLevel.Debug,
        Message = "BlobStorage: GetAndVerifyAsync non-seekable stream for '{BlobName}'")]
    public static partial void BlobStorageGetNonSeekableStream(
        this ILogger logger,
        string blobName);

    /// <summary>
    /// This starts the delete series, 1615–1617, whose fields mirror those of the get series.
    /// </summary>
    [LoggerMessage(
        EventId = 1615,
        Level = LogLevel.Debug,
        Message = "BlobStorage: DeleteAndVerifyAsync started for '{BlobName}'. TimeoutMs={TimeoutMs}")]
    public static partial void BlobStorageDeleteStarted(
        this ILogger logger,
        string blobName,
        double timeoutMs);

    /// <summary>
    /// This covers the completion of the inner DeleteAsync. Completion of the whole flow is 1617.
    /// </summary>
    [LoggerMessage(
        EventId = 1616,
        Level = LogLevel.Information,
        Message = "BlobStorage: DeleteAsync completed for '{BlobName}' in {ElapsedMs}ms")]
    public static partial void BlobStorageDeleteSucceeded(
        this ILogger logger,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// This is the Information-level completion of the full delete-and-verify flow.
    /// </summary>
    [LoggerMessage(
        EventId = 1617,
        Level = LogLevel.Information,
        Message = "BlobStorage: DeleteAndVerifyAsync completed for '{BlobName}' in {ElapsedMs}ms")]
    public static partial void BlobStorageDeleteAndVerifyCompleted(
        this ILogger logger,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// This starts the length-verification series, 1618–1620. Unlike 1601, expectedLength here is a
    /// non-nullable long.
    /// </summary>
    [LoggerMessage(
        EventId = 1618,
        Level = LogLevel.Debug,
        Message = "BlobStorage: VerifyPersistedContentLength started for '{BlobName}'. ExpectedLength={ExpectedLength}")]
    public static partial void BlobStorageVerifyStarted(
        this ILogger logger,
        string blobName,
        long expectedLength);

    /// <summary>
    /// persistedLength is the value that would be compared with the 1618 expected length. For
    /// example, 1024 logged here against 1024 logged there precedes a pass.
    /// </summary>
    [LoggerMessage(
        EventId = 1619,
        Level = LogLevel.Debug,
        Message = "BlobStorage: VerifyPersistedContentLength read persisted length for '{BlobName}'. PersistedLength={PersistedLength}")]
    public static partial void BlobStorageVerifyReadLength(
        this ILogger logger,
        string blobName,
        long persistedLength);

    /// <summary>
    /// This closes the verification series with its elapsed time. A mismatch is logged instead
    /// under 1077 at Error.
    /// </summary>
    [LoggerMessage(
        EventId = 1620,
        Level = LogLevel.Debug,
        Message = "BlobStorage: VerifyPersistedContentLength passed for '{BlobName}' in {ElapsedMs}ms")]
    public static partial void BlobStorageVerifyPassed(
        this ILogger logger,
        string blobName,
        long elapsedMs);

    /// <summary>
    /// This and 1622 share the same fields and differ only in which way the length was obtained, so
    /// the logs show whether a length came from a seekable stream or from the non-seekable path.
    /// </summary>
    [LoggerMessage(
        EventId = 1621,
        Level = LogLevel.Debug,
        Message = "BlobStorage: GetStreamLength used seekable stream for '{BlobName}'. Length={Length}, ElapsedMs={ElapsedMs}")]
    public static partial void BlobStorageStreamLengthSeekable(
        this ILogger logger,
        string blobName,
        long length,
        long elapsedMs);

    /// <summary>
    /// This is the non-seekable counterpart of 1621. Its elapsed time shows how long that path took
    /// for the logged length.
    /// </summary>
    [LoggerMessage(
        EventId = 1622,
        Level = LogLevel.Debug,
        Message = "BlobStorage: GetStreamLength read non-seekable stream for '{BlobName}'. Length={Length}, ElapsedMs={ElapsedMs}")]
    public static partial void BlobStorageStreamLengthNonSeekable(
        this ILogger logger,
        string blobName,
        long length,
        long elapsedMs);
}
