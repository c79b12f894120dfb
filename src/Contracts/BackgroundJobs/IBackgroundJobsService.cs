using System.Threading;
using System.Threading.Tasks;

namespace OBSAVIK.Contracts.BackgroundJobs;

/// <summary>
/// The status names listed here match the values in BackgroundJobConstants.
/// </summary>
public interface IBackgroundJobsService
{
    /// <summary>
    /// Status for <paramref name="processId"/>:
    /// <b>Pending</b>, <b>Running</b> (Hangfire), <b>Scheduled</b> (ABP delayed); or <b>NotProcessable</b> (terminal or missing).
    /// </summary>
    Task<BackgroundJobStatusDto> GetBackgroundJobStatusAsync<TJob>(string processId, CancellationToken cancellationToken = default);
}
