/*
 * Re-reads a stored Excel range from a running Excel instance by finding the open workbook whose
 * full path matches the snapshot, then resolving its sheet and address and passing that range to
 * Capture with the optional progress callback.
 */
using System.Runtime.InteropServices;

namespace ExcelWorksForRhino;

public sealed partial class ExcelComReader
{
    public ExcelRangeSnapshot ReadStoredRange(ExcelRangeSnapshot source, Action<int, int>? progress = null)
    {
        dynamic? excel = null;
        dynamic? workbook = null;
        try
        {
            excel = RunningComObject.Get("Excel.Application");
            // Excel's COM collections are 1-based, so the loop runs from 1 through Count.
            for (var i = 1; i <= excel.Workbooks.Count; i++)
            {
                var open = (dynamic)excel.Workbooks[i];
                // Paths match case-insensitively, and the first match wins.
                if (string.Equals(Convert.ToString(open.FullName), source.WorkbookPath, StringComparison.OrdinalIgnoreCase))
                {
                    workbook = open;
                    break;
                }
            }

            if (workbook is null)
                throw new InvalidOperationException($"Open '{source.WorkbookName}' in Excel before updating this link.");

            var sheet = (dynamic)workbook.Worksheets[source.SheetName];
            var range = (dynamic)sheet.Range[source.Address];
            return Capture(range, progress);
        }
        catch (COMException error)
        {
            // COM failures during lookup or capture become this message, with the original kept as
            // the inner exception.
            throw new InvalidOperationException("Excel must be open to update an ExcelWorks link.", error);
        }
        finally
        {
            // Only the application reference is released here.
            if (excel is not null && Marshal.IsComObject(excel)) Marshal.ReleaseComObject(excel);
        }
    }
}
