/*
 * Base background job arguments holding a user id; ExcelImportJobArgs extends them.
 */
using System;

namespace OBSAVIK.Contracts.BackgroundJobs;

public class BackgroundJobArgs
{
    public Guid UserId { get; set; }
}
