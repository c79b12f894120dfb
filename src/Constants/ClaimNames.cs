namespace OBSAVIK.Constants;

/// <summary>
/// Claim type names used in authentication
/// </summary>
internal static class ClaimNames
{
    /// <summary>
    /// This is the claim type text itself. Changing the value changes which claim is read.
    /// </summary>
    public const string OrganizationUnitId = "OrganizationUnitId";
}
