/*
 * Captures one worksheet range's column widths, row heights and cells as a record with derived
 * names, plus a link class that ties a snapshot to a definition index and an instance id.
 */
using System.IO;

namespace ExcelWorksForRhino;

public sealed record ExcelRangeSnapshot(string WorkbookPath, string WorkbookName, string SheetName,
                                        string Address, IReadOnlyList<double> ColumnWidths,
                                        IReadOnlyList<double> RowHeights, IReadOnlyList<ExcelCell> Cells)
{
    public string DisplayName => Path.GetFileNameWithoutExtension(WorkbookName);
    public string LinkLabel   => $"{SheetName}_{Address.Replace("$", "")}";
    /// <summary>
    /// For Budget.xlsx, sheet "Sheet 1" and address $A$1:$C$4, this gives EW_Budget_Sheet_1_A1_C4.
    /// </summary>
    public string BlockName   => LinkNaming.MakeBlockName(DisplayName, SheetName, Address);
}

public sealed class ExcelLink
{
    public required Guid Id           { get; init; }
    public required ExcelRangeSnapshot Source { get; set; }
    public required int DefinitionIndex { get; set; }
    public required Guid InstanceId   { get; set; }
}
