/*
 * Each value equals its constant's name; for example, GetAssignableOrgUnits is
 * "GetAssignableOrgUnits". The names are grouped by feature. Endpoint names must not repeat across
 * groups either, because duplicate endpoint names make ASP.NET Core link generation throw.
 */
using System;

namespace OBSAVIK.Constants;

/// <summary>
/// String route names for Microsoft.AspNetCore.Routing.EndpointNameMetadata (e.g. AbpServiceProxyOptions).
/// Unique per endpoint.
/// </summary>
internal static class EndpointNames
{
    // Organization Unit
    public const string GetDirectChildrenUnits = "GetDirectChildrenUnits";
    public const string GetAssignableOrgUnits = "GetAssignableOrgUnits";
    public const string GetFilteredOrganizationUnits = "GetFilteredOrganizationUnits";

    // Identity User
    public const string CustomCreateIdentityUser = "CustomCreateIdentityUser";
    public const string CustomUpdateIdentityUser = "CustomUpdateIdentityUser";
    public const string CustomDeleteIdentityUser = "CustomDeleteIdentityUser";
    public const string CustomGetIdentityUsers = "CustomGetIdentityUsers";
    public const string GetUserOrganizationUnits = "GetUserOrganizationUnits";

    // Cache Invalidation
    public const string InvalidateCacheByPattern = "InvalidateCacheByPattern";
    public const string InvalidateCacheByEntity = "InvalidateCacheByEntity";
    public const string InvalidateCacheAll = "InvalidateCacheAll";
}
