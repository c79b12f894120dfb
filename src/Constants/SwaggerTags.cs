namespace OBSAVIK.Constants;

/// <summary>
/// Constants for Swagger/OpenAPI documentation
/// </summary>
internal static class SwaggerTags
{
    /// <summary>
    /// Swagger tag for Cache-related endpoints
    /// </summary>
    public const string Cache = "Cache";
}
