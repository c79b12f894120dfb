namespace OBSAVIK.Constants;

/// <summary>
/// Constants for route restriction enforcement
/// </summary>
public static class RouteRestrictionConstants
{
    /// <summary>
    /// Error message for access denied due to route restriction
    /// </summary>
    public const string ErrorAccessDenied = "Access denied";

    /// <summary>
    /// Message format for users restricted to specific endpoints
    /// </summary>
    public const string MessageUsersRestrictedToRoleEndpoints = "Users can only access {0} specific endpoints";

    /// <summary>
    /// Message for when ABP service proxy script is not available
    /// </summary>
    public const string MessageServiceProxyScriptNotAvailable = "This endpoint is not available";
}
