/*
 * Chooses whether retry delays stay fixed or grow exponentially between attempts.
 */
namespace OBSAVIK.Contracts.RetryPolicy;

public enum OBSAVIKRetryPolicyDelayStrategy
{
    Fixed,
    Exponential
}
