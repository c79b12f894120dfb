/*
 * A response carrying only a process id string, empty unless set.
 */
namespace OBSAVIK.Contracts.BackgroundJobs;

public class BackgroundJobResponseDto
{
    public string ProcessId { get; set; } = string.Empty;
}
