/*
 * Describes one sheet to import: its name, required columns and an example object.
 */
using System.Collections.Generic;

namespace OBSAVIK.Contracts.Excels;

public interface IExcelImportDto
{
    string SheetName { get; }
    List<string> RequiredColumns { get; }
    object Example { get; }
}
