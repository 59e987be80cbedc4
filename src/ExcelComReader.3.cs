/*
 * Captures one contiguous Excel selection through late-bound COM as an ExcelRangeSnapshot of
 * column widths, row heights, per-cell text, style and merge spans, plus workbook, sheet and
 * address names. Styles come from OpenXmlStyleReader when it has an entry for the cell's sheet
 * position, otherwise from ReadStyle on the COM cell. Merged-region borders are copied back onto
 * their covered cells before the snapshot is built.
 */
namespace ExcelWorksForRhino;

public sealed partial class ExcelComReader
{
    private static ExcelRangeSnapshot Capture(dynamic selection, Action<int, int>? progress)
    {
        // A selection with several areas has more than one block, so it is rejected here. The null
        // check runs first.
        if (selection == null || selection.Areas.Count != 1)
        {
            throw new InvalidOperationException("Select one contiguous Excel cell range.");
        }

        dynamic worksheet = selection.Worksheet;
        dynamic workbook = worksheet.Parent;
        int rows = selection.Rows.Count;
        int columns = selection.Columns.Count;
        List<double> colWidths = new(columns);
        List<double> rowHeights = new(rows);
        // Every position gets one ExcelCell, including the non-head cells of a merge.
        List<ExcelCell> cells = new(rows * columns);

        dynamic values = selection.Value2;
        using dynamic? styles = OpenXmlStyleReader.TryCreate(workbook, worksheet);
        // Turns in-range indices into sheet coordinates for the style reader. For a range at C5,
        // in-range row 2, column 1 maps to sheet row 6, column 3.
        int rangeTop = Convert.ToInt32(selection.Row);
        int rangeLeft = Convert.ToInt32(selection.Column);

        for (int column = 1; column <= columns; column++)
        {
            colWidths.Add(Convert.ToDouble(selection.Columns[column].Width));
        }

        for (int row = 1; row <= rows; row++)
        {
            rowHeights.Add(Convert.ToDouble(selection.Rows[row].Height));
        }

        for (int row = 1; row <= rows; row++)
        {
            progress?.Invoke(row, rows);

            for (int column = 1; column <= columns; column++)
            {
                dynamic cell = selection.Cells[row, column];
                bool merged = Convert.ToBoolean(cell.MergeCells);
                dynamic mergeArea = merged ? cell.MergeArea : cell;
                // Unmerged cells count as heads. A merged cell is the head only if it is the
                // top-left cell of its merge area.
                bool isMergeHead = !merged || (cell.Row == mergeArea.Row && cell.Column == mergeArea.Column);

                // Only the head carries the span, counted over the whole merge area. For B2:C3 the
                // head gets 2 by 2, and the other cells get 1 by 1.
                int rowSpan = merged && isMergeHead ? Convert.ToInt32(mergeArea.Rows.Count) : 1;
                int colSpan = merged && isMergeHead ? Convert.ToInt32(mergeArea.Columns.Count) : 1;
                object raw = rows == 1 && columns == 1 ? values : values[row, column];
                // Cells with no value get empty text, so their display text is never read.
                string formattedValue = raw != null
                    ? Convert.ToString(cell.Text, System.Globalization.CultureInfo.CurrentCulture) ?? ""
                    : "";
                CellStyle? xlsxStyle = null;
                CellStyle style = styles != null && styles.TryGet(rangeTop + row - 1, rangeLeft + column - 1, out xlsxStyle)
                    ? xlsxStyle!
                    : ReadStyle(cell);
                // Positions are stored zero-based.
                cells.Add(new ExcelCell(row - 1, column - 1, formattedValue, style, rowSpan, colSpan, isMergeHead));
            }
        }

        // Excel keeps one border per cell edge. Merged regions therefore expose
        // only the perimeter edges of the full merged region. Paint those final
        // outer edges back onto every selected cell they cover.
        ApplyMergedPerimeterBorders(cells, rows, columns);

        return new ExcelRangeSnapshot(
            Convert.ToString(workbook.FullName) ?? "",
            Convert.ToString(workbook.Name) ?? "Workbook",
            Convert.ToString(worksheet.Name) ?? "Sheet",
            Convert.ToString(selection.Address) ?? "A1",
            colWidths,
            rowHeights,
            cells);
    }
}
