/*
 * Where output is appended: nowhere, an Excel file or a CSV file.
 */
namespace TalvaTor.Studio.Modules.Config.Models;

public enum OutputTargetType
{
    None,
    ExcelAppend,
    CsvAppend
}
