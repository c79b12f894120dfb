namespace OBSAVIK.Constants;

/// <summary>
/// MIME content types used for HTTP file and API responses.
/// </summary>
internal static class MimeTypes
{
    /// <summary>Legacy Excel .xls</summary>
    public const string ExcelLegacy = "application/vnd.ms-excel";

    /// <summary>Modern Excel .xlsx</summary>
    public const string ExcelModern = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

    /// <summary>
    /// These are bare Content-Type values. Parameters such as charset are not part of them.
    /// </summary>
    public const string ApplicationJson = "application/json";
    public const string TextCss = "text/css";
    public const string ApplicationJavaScript = "application/javascript";
    public const string TextHtml = "text/html";
}
