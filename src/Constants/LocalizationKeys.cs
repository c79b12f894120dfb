/*
 * Keys looked up in localization resources, not the text that is shown. Most are Feature:Message
 * pairs such as "ImportStatus:JobNotFound". The organization unit keys have no prefix and spell
 * out what their constant names shorten: CurrentUserNotAssignedToOrgUnit maps to
 * "CurrentUserNotAssignedToOrganizationUnit".
 */
namespace OBSAVIK.Constants;

/// <summary>
/// Resource keys for localized validation and user-visible messages (AbpValidationResource, etc.).
/// </summary>
internal static class LocalizationKeys
{
    // Import Status
    public const string ImportStatusProcessIdRequired = "ImportStatus:ProcessIdRequired";
    public const string ImportStatusErrorRetrievingStatus = "ImportStatus:ErrorRetrievingStatus";
    public const string ImportStatusJobNotFound = "ImportStatus:JobNotFound";

    // Import From Excel
    public const string ImportFromExcelFileRequired = "ImportFromExcel:FileRequired";
    public const string ImportFromExcelSheetNotFound = "ImportFromExcel:SheetNotFound";
    public const string ImportFromExcelSheetEmpty = "ImportFromExcel:SheetEmpty";
    public const string ImportFromExcelHeaderMissing = "ImportFromExcel:HeaderMissing";
    public const string ImportFromExcelJobEnqueued = "ImportFromExcel:JobEnqueued";

    // Identity Organization Unit
    public const string CurrentUserNotAssignedToOrgUnit = "CurrentUserNotAssignedToOrganizationUnit";
    public const string UserNotAllowedToModifyOrgUnitMembers = "UserNotAllowedToModifyOrganizationUnitMembers";
}
