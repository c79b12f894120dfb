using Microsoft.Extensions.Localization;

namespace OBSAVIK.Localizations;

public static class StringLocalizerExtensions
{
    /// <summary>
    /// The localized text, or the default when the resource has no entry for the key.
    /// </summary>
    public static string GetStringOrDefault(this IStringLocalizer localizer, string key, string defaultValue)
    {
        var localized = localizer[key];
        return localized.ResourceNotFound ? defaultValue : localized.Value;
    }
}
