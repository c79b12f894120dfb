/*
 * A response carrying a process id and a message, both empty unless set.
 */
namespace OBSAVIK.Contracts.Excels;

public class ExcelImportResponseDto
{
    public string ProcessId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
