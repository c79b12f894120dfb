namespace OBSAVIK.Constants;

/// <summary>
/// Constants related to background job processing and status
/// </summary>
internal static class BackgroundJobConstants
{
    // Status Constants
    public const string NotProcessable = "Not Processable";
    /// <summary>
    /// NotProcessable above contains a space. None of these status values do.
    /// </summary>
    public const string StatusPending = "Pending";
    public const string StatusRunning = "Running";
    public const string StatusScheduled = "Scheduled";
    public const string StatusCancelled = "Cancelled";
    public const string StatusNotFound = "NotFound";
    public const string StatusError = "Error";
}
