/*
 * Describes an Excel import by sheet name, required columns and an example object.
 */
using System.Collections.Generic;

namespace OBSAVIK.Contracts.Excels
{
    public interface ExcelImportDto
    {
        string SheetName { get; }
        List<string> RequiredColumns { get; }
        object Example { get; }
    }
}
