/*
 * Attaches to a running Excel instance, asks the user to pick a range in Excel's input box, and
 * passes the picked range with the optional progress callback to Capture; COM failures are
 * rethrown as InvalidOperationException, and the application reference is always released.
 */
using System;
using System.Runtime.InteropServices;

namespace ExcelWorksForRhino;

public sealed partial class ExcelComReader
{
    public ExcelRangeSnapshot PromptForRange(Action<int, int>? progress = null)
    {
        dynamic? application = null;

        try
        {
            application = RunningComObject.Get("Excel.Application");
            // Excel is made visible so the user can click cells while the input box waits.
            application.Visible = true;

            // Type 8 makes InputBox return a Range object; on Cancel it returns boolean false
            // instead, which the next check turns into OperationCanceledException.
            dynamic selected = application.InputBox(
                "Select one contiguous range of cells, then press Enter.",
                "ExcelWorks - Select Excel Range",
                Type: 8);

            if (selected is bool bSelected && !bSelected)
            {
                throw new OperationCanceledException("Excel range selection was cancelled.");
            }

            return Capture(selected, progress);
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(
                "Excel must be open with a cell range selected.",
                ex);
        }
        finally
        {
            if (application is not null && Marshal.IsComObject(application))
            {
                Marshal.ReleaseComObject(application);
            }
        }
    }
}
