/*
 * Each base path is combined with a relative segment, so IdentityUsersBase plus
 * IdentityUsersCustomWithId gives "api/identity/users/custom/{id:guid}". Here {id:guid} is the
 * ASP.NET Core route constraint that matches only a GUID.
 */
namespace OBSAVIK.Constants;

/// <summary>
/// Path segments for HTTP endpoint routes (ApiEndpoints constants and ServiceProxy script route names).
/// </summary>
public static class ApiRouteConstants
{
    public const string IdentityUsersBase = "api/identity/users";
    public const string IdentityUsersCustom = "custom";
    public const string IdentityUsersCustomWithId = "custom/{id:guid}";
    public const string IdentityUsersOrganizationUnits = "custom/{id:guid}/organization-units";

    public const string OrganizationUnitBase = "api/identity/organization-unit";
    public const string OrganizationUnitDirectChildren = "direct-children";
    public const string OrganizationUnitAssignableUnits = "assignable-units";
    public const string OrganizationUnitFiltered = "filtered";

    public const string CacheInvalidationBase = "api/cache";
    public const string CacheInvalidationByPattern = "pattern";
    public const string CacheInvalidationByEntity = "entity";
    public const string CacheInvalidationAll = "all";

    /// <summary>
    /// Unlike the other values, this one has a leading slash, which makes it an absolute path.
    /// </summary>
    public const string AbpServiceProxyScript = "/Abp/ServiceProxyScript";

    /// <summary>Must match <see cref="Microsoft.AspNetCore.Routing.EndpointNameMetadata"/> on MVC actions; used by service/ServiceProxyScript.</summary>
    public const string UserExtendedGroupName = "UserExtended";
    /// <summary>
    /// The group names use different casing styles, so each must be copied exactly rather than
    /// reformatted.
    /// </summary>
    public const string OrganizationUnitExtendedGroupName = "organization-unit-extended";
    public const string CacheInvalidationGroupName = "CacheInvalidation";
}
