/*
 * Fixed English message strings, grouped into background jobs, general and cache. Some are
 * composite format strings with a {0} placeholder for a type name. For example, formatting
 * JobTypeMustInherit with "MyArgs" gives "Job type 'MyArgs' must inherit …".
 */
namespace OBSAVIK.Constants;

/// <summary>
/// Common error messages used across the OBSAVIK system
/// </summary>
internal static class ErrorMessages
{
    // Background Jobs
    public const string AbpCheckRequiresRepository = "ABP check requires job repository.";
    public const string UnknownProvider = "Unknown provider.";
    public const string AbpStatusRequiresRepository = "ABP status requires IRepository<BackgroundJobRecord, Guid>.";
    public const string InvalidAbpJobId = "Invalid ABP job id.";
    public const string JobTypeMustInherit = "Job type '{0}' must inherit OBSAVIKHangfireBackgroundWorkerBase (Hangfire), inherit BackgroundJobArgs, or implement IBackgroundJob<T>/IAsyncBackgroundJob<T> (ABP).";
    public const string ExpectedJobClass = "IsJobQueuedOrProcessingAsync<TJob> expects TJob to be the JOB CLASS, but received args type '{0}'. Pass the job class type instead.";
    public const string ForAbpMustPassArgs = "For ABP, you must pass abpArgs for exact matching.";
    public const string TJobIsArgsDto = "TJob is an args DTO ({0}). Call this as IsJobQueuedOrProcessingExactAsync<TheJobClass>(…, abpArgs).";
    public const string MatchingJobAlreadyQueued = "A matching ABP background job is already queued or processing.";
    
    // General
    public const string ValueCannotBeNullOrWhitespace = "Value cannot be null or whitespace.";
    public const string UserDoesNotHaveOrgUnitClaim = "User does not have an organization unit claim.";
    /// <summary>
    /// The password grant returns this message with invalid_request when either field is blank.
    /// </summary>
    public const string UsernamePasswordRequired = "Username and password are required.";
    /// <summary>
    /// The password grant returns this message both for an unknown user and for a wrong password.
    /// </summary>
    public const string InvalidUsernameOrPassword = "Invalid username or password!";
    
    // Cache
    public const string InvalidCacheKind = "Invalid cache kind specified.";
}
