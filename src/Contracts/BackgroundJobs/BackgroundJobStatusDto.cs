namespace OBSAVIK.Contracts.BackgroundJobs;

/// <summary>
/// The status IBackgroundJobsService reports; its implementation, handed in by the application, fills it.
/// </summary>
public class BackgroundJobStatusDto
{
}
