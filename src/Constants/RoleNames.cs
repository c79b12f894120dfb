namespace OBSAVIK.Constants;

/// <summary>
/// Canonical role names used in authorization policies and default seeding.
/// </summary>
internal static class RoleNames
{
    /// <summary>
    /// System administrator role (full tenant admin capabilities).
    /// </summary>
    public const string Admin = "admin";
}
