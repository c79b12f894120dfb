namespace OBSAVIK.Constants;

/// <summary>
/// Configuration keys for application settings
/// </summary>
internal static class ConfigurationKeys
{
    // Identity Session Check
    public const string IdentitySessionCheckIsEnabled = "IdentitySessionCheck:IsEnabled";
    /// <summary>
    /// In .NET configuration the colon marks a section, so this is UpdateSessionAfterCacheHit under
    /// IdentitySessionCheck.
    /// </summary>
    public const string IdentitySessionCheckUpdateAfterCacheHit = "IdentitySessionCheck:UpdateSessionAfterCacheHit";
}
