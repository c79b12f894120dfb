using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OBSAVIK.Localizations;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp;

namespace Volo.Abp.BlobStoring;

/// <summary>
/// Extension methods for <see cref="IBlobContainer"/> that add safety timeouts,
/// post-operation existence verification, and structured logging.
/// These protect against third-party blob providers that may hang indefinitely
/// or silently fail during write/read/delete operations.
/// </summary>
public static class BlobContainerExtensions
{
    private static async Task<Task> RaceWithTimeoutAsync(Task operation, TimeSpan timeout)
    {
        // The delay ignores the caller's token so the race ends only when the operation finishes
        // or the full timeout passes. Caller cancellation reaches the provider through the linked
        // token source instead. Whichever task wins, the losing task is not awaited here.
        var delayTask = Task.Delay(timeout, CancellationToken.None); // Don't let the delay be cancelled
        return await Task.WhenAny(operation, delayTask);
    }

    /// <summary>
    /// A token that can never be cancelled has nothing to link to. A standalone source still gives
    /// the timeout path something to cancel, so provider work can always be stopped after a hang.
    /// </summary>
    private static CancellationTokenSource BuildLinkedCts(CancellationToken externalToken) =>
        externalToken.CanBeCanceled
            ? CancellationTokenSource.CreateLinkedTokenSource(externalToken)
            : new CancellationTokenSource();

    /// <summary>
    /// Saves a blob when the caller needs explicit failure semantics and optional post-write verification.
    /// Use the standard container <c>SaveAsync</c> for write-only storage calls that can rely on provider behavior.
    /// Use this when caller bugs should stop the operation, or when the backend must prove the blob is readable.
    /// </summary>
    /// <param name="blobContainer">The blob container to save to.</param>
    /// <param name="name">The name of the blob.</param>
    /// <param name="stream">The stream to save.</param>
    /// <param name="localizer">Localizer for user-friendly error messages (e.g. PGA:FileSaveFailed).</param>
    /// <param name="overrideExisting">Whether to override an existing blob with the same name.</param>
    /// <param name="verifyPersistedContentLength">When true, re-reads the persisted blob and validates its length to catch silent provider failures.</param>
    /// <param name="logger">Optional logger. If null, uses NullLogger.</param>
    /// <param name="operationTimeout">Timeout before treating the save operation as hung. Default is 2 minutes.</param>
    /// <param name="cancellationToken">Optional cancellation token that also cancels blob provider work.</param>
    public static async Task SaveAndVerifyAsync(
        this IBlobContainer blobContainer,
        string name,
        Stream stream,
        IStringLocalizer localizer,
        bool overrideExisting = true,
        bool verifyPersistedContentLength = false,
        ILogger? logger = null,
        TimeSpan? operationTimeout = null,
        CancellationToken cancellationToken = default)
    {
        logger ??= NullLogger.Instance;
        var sw = Stopwatch.StartNew();
        var timeout = operationTimeout ?? DefaultOperationTimeout;

        BlobContainerLogs.BlobStorageSaveStarted(logger, name, overrideExisting, verifyPersistedContentLength, timeout.TotalMilliseconds);

        var expectedLength = PrepareStreamForSave(blobContainer, name, stream, localizer, logger);

        BlobContainerLogs.BlobStorageSaveStreamPrepared(logger, name, expectedLength);

        using var cts = BuildLinkedCts(cancellationToken);
        Task saveTask;
        try
        {
            saveTask = blobContainer.SaveAsync(name, stream, overrideExisting, cts!.Token);
            // The returned task is compared by reference. Any task other than saveTask means the
            // delay finished first. Only then is the provider token cancelled and the save
            // reported as hung.
            if (await RaceWithTimeoutAsync(saveTask, timeout) != saveTask)
            {
                await cts.CancelAsync();
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationTimeout(logger, nameof(IBlobContainer.SaveAsync), name, sw.ElapsedMilliseconds);
                // A save timeout surfaces as a user-facing error. A get or delete timeout instead
                // throws OperationCanceledException, so callers must handle each method
                // differently.
                throw new UserFriendlyException(
                    localizer.GetStringOrDefault("PGA:FileSaveFailed", "File save failed."));
            }

            try
            {
                await saveTask;
                sw.Stop();
                BlobContainerLogs.BlobStorageSaveSucceeded(logger, name, sw.ElapsedMilliseconds);
            }
            catch (BlobAlreadyExistsException ex) when (!overrideExisting)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageAlreadyExists(logger, name, sw.ElapsedMilliseconds, ex);
                // The underlying provider honored the caller's explicit request not to
                // override. Re-check existence below so a genuine "existing is fine" case
                // still verifies, while a thrown-but-phantom blob surfaces as a failure.
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationCanceled(logger, nameof(IBlobContainer.SaveAsync), name, sw.ElapsedMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationFailed(logger, nameof(IBlobContainer.SaveAsync), name, sw.ElapsedMilliseconds, ex);
                throw;
            }

            // This runs even after BlobAlreadyExistsException. An existing blob then passes, while
            // a provider that threw but stored nothing still fails. The check runs without the
            // race timeout, so a hanging ExistsAsync is bounded only by the caller's token.
            if (!await blobContainer.ExistsAsync(name, cts.Token))
            {
                BlobContainerLogs.BlobStorageSilentFailure(logger, nameof(IBlobContainer.SaveAsync), name, sw.ElapsedMilliseconds);
                throw new UserFriendlyException(
                    localizer.GetStringOrDefault("PGA:FileSaveFailed", "File save failed."));
            }

            BlobContainerLogs.BlobStorageSaveExistenceVerified(logger, name);

            // When the upload stream was not seekable, expectedLength is null and the length check
            // is skipped, even if verifyPersistedContentLength is true.
            if (verifyPersistedContentLength && expectedLength.HasValue)
            {
                BlobContainerLogs.BlobStorageSaveLengthVerificationStarted(logger, name);
                await VerifyPersistedContentLengthAsync(blobContainer, name, expectedLength.Value, logger, localizer, cts.Token);
                BlobContainerLogs.BlobStorageSaveLengthVerificationPassed(logger, name);
            }

            BlobContainerLogs.BlobStorageSaveAndVerifyCompleted(logger, name, sw.ElapsedMilliseconds);
        }
        finally
        {
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Gets a blob with a safety timeout. Some third-party providers occasionally
    /// return a blob that hangs indefinitely.
    /// </summary>
    /// <param name="blobContainer">The blob container to get from.</param>
    /// <param name="name">The name of the blob.</param>
    /// <param name="logger">Optional logger. If null, uses NullLogger.</param>
    /// <param name="operationTimeout">Timeout before treating the get operation as hung. Default is 2 minutes.</param>
    /// <param name="cancellationToken">Optional cancellation token that also cancels blob provider work.</param>
    public static async Task<Stream> GetAndVerifyAsync(
        this IBlobContainer blobContainer,
        string name,
        ILogger? logger = null,
        TimeSpan? operationTimeout = null,
        CancellationToken cancellationToken = default)
    {
        logger ??= NullLogger.Instance;
        var sw = Stopwatch.StartNew();
        var timeout = operationTimeout ?? DefaultOperationTimeout;

        BlobContainerLogs.BlobStorageGetStarted(logger, name, timeout.TotalMilliseconds);

        using var cts = BuildLinkedCts(cancellationToken);
        Task<Stream> getTask;
        try
        {
            getTask = blobContainer.GetAsync(name, cts!.Token);
            if (await RaceWithTimeoutAsync(getTask, timeout) != getTask)
            {
                await cts.CancelAsync();
                // A read that still completes after the timeout hands back a stream nobody takes.
                _ = getTask.ContinueWith(late => late.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationTimeout(logger, nameof(IBlobContainer.GetAsync), name, sw.ElapsedMilliseconds);
                throw new OperationCanceledException($"{nameof(IBlobContainer.GetAsync)} timed out after {timeout} for blob '{name}'");
            }

            Stream stream;
            try
            {
                stream = await getTask;
                sw.Stop();
                BlobContainerLogs.BlobStorageGetSucceeded(logger, name, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationCanceled(logger, nameof(IBlobContainer.GetAsync), name, sw.ElapsedMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationFailed(logger, nameof(IBlobContainer.GetAsync), name, sw.ElapsedMilliseconds, ex);
                throw;
            }

            if (stream != null && stream.CanSeek && stream.Length == 0)
            {
                BlobContainerLogs.BlobStorageGetEmptyStream(logger, name);
            }
            else if (stream!.CanSeek)
            {
                BlobContainerLogs.BlobStorageGetStreamLength(logger, name, stream.Length);
            }
            else
            {
                BlobContainerLogs.BlobStorageGetNonSeekableStream(logger, name);
            }

            return stream;
        }
        finally
        {
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Deletes a blob with a safety timeout and verifies the blob no longer exists afterward.
    /// </summary>
    public static async Task DeleteAndVerifyAsync(
        this IBlobContainer blobContainer,
        string name,
        ILogger? logger = null,
        TimeSpan? operationTimeout = null,
        CancellationToken cancellationToken = default)
    {
        logger ??= NullLogger.Instance;
        var sw = Stopwatch.StartNew();
        var timeout = operationTimeout ?? DefaultOperationTimeout;

        BlobContainerLogs.BlobStorageDeleteStarted(logger, name, timeout.TotalMilliseconds);

        using var cts = BuildLinkedCts(cancellationToken);
        Task<bool> deleteTask;
        try
        {
            deleteTask = blobContainer.DeleteAsync(name, cts!.Token);
            if (await RaceWithTimeoutAsync(deleteTask, timeout) != deleteTask)
            {
                await cts.CancelAsync();
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationTimeout(logger, nameof(IBlobContainer.DeleteAsync), name, sw.ElapsedMilliseconds);
                throw new OperationCanceledException($"{nameof(IBlobContainer.DeleteAsync)} timed out after {timeout} for blob '{name}'");
            }

            try
            {
                await deleteTask;
                sw.Stop();
                BlobContainerLogs.BlobStorageDeleteSucceeded(logger, name, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationCanceled(logger, nameof(IBlobContainer.DeleteAsync), name, sw.ElapsedMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageOperationFailed(logger, nameof(IBlobContainer.DeleteAsync), name, sw.ElapsedMilliseconds, ex);
                throw;
            }

            // The boolean returned by DeleteAsync is ignored. Success is decided only by this
            // existence check, so deleting a blob that was already missing still passes.
            if (await blobContainer.ExistsAsync(name, cts.Token))
            {
                BlobContainerLogs.BlobStorageSilentFailure(logger, nameof(IBlobContainer.DeleteAsync), name, sw.ElapsedMilliseconds);
                // This raises a coded BusinessException carrying the blob name, unlike the
                // localized UserFriendlyException used for save failures.
                throw new BusinessException(
                    code: "PGA:FileDeleteFailed")
                    .WithData("name", name);
            }

            BlobContainerLogs.BlobStorageDeleteAndVerifyCompleted(logger, name, sw.ElapsedMilliseconds);
        }
        finally
        {
            cts?.Dispose();
        }
    }

    /// <summary>
    /// Default timeout for blob operations. Set to adjust the timeout window.
    /// </summary>
    public static TimeSpan DefaultOperationTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Prepares a stream for reliable upload: rewinds seekable streams and returns the byte length when available.
    /// </summary>
    private static long? PrepareStreamForSave(
        IBlobContainer blobContainer,
        string name,
        Stream? stream,
        IStringLocalizer localizer,
        ILogger logger)
    {
        if (stream == null || !stream.CanRead)
        {
            BlobContainerLogs.BlobStorageSaveInvalidStream(logger, name);
            throw new UserFriendlyException(
                localizer.GetStringOrDefault("PGA:FileSaveFailed", "File save failed."));
        }

        // Rewinding means the whole stream is uploaded even if the caller had already read part of
        // it.
        if (stream.CanSeek)
        {
            BlobContainerLogs.BlobStorageSaveRewindingStream(logger, name);
            stream.Seek(0, SeekOrigin.Begin);
        }
        else
        {
            // Non-seekable streams can't be rewound or re-read safely. Callers that need
            // verifyPersistedContentLength=true must buffer the stream into a MemoryStream first.
            BlobContainerLogs.BlobStorageSaveNonSeekableStream(logger, name);
        }

        // Length is the full stream size, not the bytes remaining. A 1,024-byte MemoryStream left
        // at position 512 is rewound to 0 and reports 1,024, which matches what the provider
        // receives.
        return stream.CanSeek ? stream.Length : null;
    }

    /// <summary>
    /// Re-reads a persisted blob and asserts its length matches the stream we uploaded.
    /// Catches silent provider failures where Save returned but the data is missing or
    /// truncated. Caller guarantees expectedLength is non-null (i.e. the upload stream
    /// was seekable).
    /// </summary>
    private static async Task VerifyPersistedContentLengthAsync(
        IBlobContainer blobContainer,
        string name,
        long expectedLength,
        ILogger logger,
        IStringLocalizer localizer,
        CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();

        BlobContainerLogs.BlobStorageVerifyStarted(logger, name, expectedLength);

        try
        {
            // Use our verified get to ensure the provider doesn't hang during readback
            await using var persistedStream = await blobContainer.GetAndVerifyAsync(name, logger, cancellationToken: cancellationToken);
            // For a seekable readback stream this trusts the reported Length. Only a non-seekable
            // stream is actually read through to count its bytes.
            var actualLength = await GetStreamLengthAsync(persistedStream, name, logger, cancellationToken);

            BlobContainerLogs.BlobStorageVerifyReadLength(logger, name, actualLength);

            // Only the byte count is compared, not the content. A blob of the right size with
            // different bytes passes this check.
            if (actualLength != expectedLength)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageIntegrityMismatch(logger, name, expectedLength, actualLength, sw.ElapsedMilliseconds);
                throw new UserFriendlyException(
                    localizer.GetStringOrDefault("PGA:FileSaveFailed", "File save failed."));
            }

            sw.Stop();
            BlobContainerLogs.BlobStorageVerifyPassed(logger, name, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            BlobContainerLogs.BlobStorageOperationCanceled(logger, "VerifyPersistedContentLength", name, sw.ElapsedMilliseconds);
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            BlobContainerLogs.BlobStorageOperationFailed(logger, "VerifyPersistedContentLength", name, sw.ElapsedMilliseconds, ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the stream length: seekable streams return Length; non-seekable streams are
    /// fully read to count bytes.
    /// </summary>
    private static async Task<long> GetStreamLengthAsync(Stream stream, string blobName, ILogger logger, CancellationToken cancellationToken = default)
    {
        var sw = Stopwatch.StartNew();

        try
        {
            // For a seekable stream, Length is the total size whatever the current position, so
            // nothing is read.
            if (stream.CanSeek)
            {
                sw.Stop();
                BlobContainerLogs.BlobStorageStreamLengthSeekable(logger, blobName, stream.Length, sw.ElapsedMilliseconds);
                return stream.Length;
            }

            // At 81,920 bytes the buffer stays under the 85,000-byte large object heap threshold.
            // For example, a 200,000-byte stream takes three reads: 81,920 + 81,920 + 36,160.
            var buffer = new byte[81920];
            long totalRead = 0;
            int read;
            // A read of 0 means end of stream. The stream is consumed and left at its end, so it
            // cannot be read again afterwards.
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                totalRead += read;
            }

            sw.Stop();
            BlobContainerLogs.BlobStorageStreamLengthNonSeekable(logger, blobName, totalRead, sw.ElapsedMilliseconds);
            return totalRead;
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            BlobContainerLogs.BlobStorageOperationCanceled(logger, nameof(GetStreamLengthAsync), blobName, sw.ElapsedMilliseconds);
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            BlobContainerLogs.BlobStorageOperationFailed(logger, nameof(GetStreamLengthAsync), blobName, sw.ElapsedMilliseconds, ex);
            throw;
        }
    }
}
