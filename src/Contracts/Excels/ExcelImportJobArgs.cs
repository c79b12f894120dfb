/*
 * Adds a file id and a role string to the background job arguments.
 */
using System;
using OBSAVIK.Contracts.BackgroundJobs;

namespace OBSAVIK.Contracts.Excels;

public class ExcelImportJobArgs : BackgroundJobArgs
{
    public Guid FileId { get; set; }
    public string Role { get; set; } = string.Empty;
}
