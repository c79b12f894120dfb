/*
 * Adds to the status lookup of IBackgroundJobsService a way to check whether a job is already
 * queued or processing. It also adds a way to enqueue an ABP job whose args derive from
 * BackgroundJobArgs, with optional priority and delay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.BackgroundJobs;

namespace OBSAVIK.Contracts.BackgroundJobs;

public interface IAAUBackgroundJobsService : IBackgroundJobsService
{
    Task<bool> IsJobQueuedOrProcessingAsync<TJob>(CancellationToken cancellationToken = default);

    Task<bool> IsJobQueuedOrProcessingExactAsync<TJob>(object? abpArgs = null, CancellationToken cancellationToken = default);

    Task<BackgroundJobResponseDto> ExecuteAbpAsync<TArgs>(
        TArgs args,
        bool throwIfAlreadyQueuedOrRunning = false,
        BackgroundJobPriority? priority = null,
        TimeSpan? delay = null,
        CancellationToken cancellationToken = default)
        where TArgs : BackgroundJobArgs;
}
