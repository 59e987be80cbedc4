/*
 * Turns a snapshot of an Excel range into Rhino geometry: hatches for cell fills, grouped by
 * colour; black border lines with plot weights; and text entities, each paired with object
 * attributes. Build first derives a scale from points to millimetres so the smallest font used
 * comes out 2.5 mm high. It then widens all columns by one horizontal factor
 * (CalculateHorizontalMetric) and grows rows where text needs more height (EnsureVerticalTextFit),
 * both measuring text through Rhino TextEntity bounding boxes. Running totals of column widths and
 * row heights then place every merge-anchor cell, and the finished table is shifted so its
 * top-right corner sits at the origin.
 */
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ExcelWorksForRhino;

/// <summary>
/// Geometry and Attributes are parallel: the item at each index goes with the attributes at the
/// same index.
/// </summary>
public sealed record BuiltTable(
    IReadOnlyList<GeometryBase> Geometry,
    IReadOnlyList<ObjectAttributes> Attributes);

public sealed class RhinoTableBuilder
{
    /// <summary>
    /// The smallest text height in model units; it is also the spare width and height that text
    /// must have when columns and rows are sized.
    /// </summary>
    private const double MinimumTextHeight = 2.5;
    /// <summary>
    /// Distance from the cell edge to the text anchor for left, right, top and bottom alignment.
    /// </summary>
    private const double MinimumPadding = 1.25;
    /// <summary>
    /// The horizontal widening factor never goes below this, even when no cell text demands more.
    /// </summary>
    private const double MinimumExcelToRhinoHorizontalMetric = 1.35;
    /// <summary>
    /// Points added to the GDI-measured text width before it is compared with the Excel column
    /// span.
    /// </summary>
    private const double ExcelCellHorizontalPaddingPoints = 4;

    public BuiltTable Build(RhinoDoc doc, ExcelRangeSnapshot source)
    {
        List<GeometryBase> geometry = [];
        List<ObjectAttributes> attributes = [];
        Dictionary<Color, List<Curve>> fills = [];
        HashSet<EdgeKey> edgeKeys = [];
        // The smallest font among non-blank anchor cells sets the scale; 11 points is used when
        // there is none.
        var representativeFontPoints = source.Cells
            .Where(c => c.IsMergeAnchor && !string.IsNullOrWhiteSpace(c.DisplayText))
            .Select(c => c.Style.FontPoints)
            .DefaultIfEmpty(11)
            .Min();
        var metricToMm = 25.4 / 72.0;
        // Factor that makes that smallest font come out at MinimumTextHeight: for 11 points, 11 ×
        // 0.3528 mm is 3.88 mm, so the factor is 2.5 / 3.88 ≈ 0.644.
        var minimumMetricTextHeight = MinimumTextHeight / (representativeFontPoints * metricToMm);
        var minRow = 5.0;
        // Millimetres per point after that factor. At 11 points it is about 0.227, so an 11-point
        // font is 2.5 mm high, and a 15-point row becomes 3.4 mm, which the 5 mm floor below
        // raises to 5.
        var pointsToMm = metricToMm * minimumMetricTextHeight;
        // Rows and columns share the 5 mm floor held in minRow.
        var rows = source.RowHeights.Select(h => Math.Max(minRow, h * pointsToMm)).ToArray();
        var columns = source.ColumnWidths.Select(w => Math.Max(minRow, w * pointsToMm)).ToArray();
        var horizontalMetric = CalculateHorizontalMetric(source, columns, pointsToMm);
        // The factor was measured against the floored widths, and only columns are scaled by it;
        // rows are not.
        for (var i = 0; i < columns.Length; i++)
        {
            columns[i] *= horizontalMetric;
        }

        // Row growth runs after widening because wrapped text must be measured against the widened
        // columns.
        EnsureVerticalTextFit(source, rows, columns, pointsToMm);

        // Running totals give each gridline position; y is negated below so rows run downward into
        // negative Y.
        var x = Prefix(columns);
        var y = Prefix(rows);

        // Only anchor cells are drawn, each covering its merged span. The span is clamped to the
        // grid, so a merge reaching past the range stops at the last row or column.
        foreach (var cell in source.Cells.Where(c => c.IsMergeAnchor))
        {
            var left = x[cell.Column];
            var right = x[Math.Min(columns.Length, cell.Column + cell.MergeColumns)];
            var top = -y[cell.Row];
            var bottom = -y[Math.Min(rows.Length, cell.Row + cell.MergeRows)];

            // A fully transparent fill draws nothing; other fills are collected per colour as
            // closed rectangles and hatched after the loop.
            if (cell.Style.FillColor.A > 0)
            {
                var fill = new PolylineCurve([new Point3d(left, top, 0), new Point3d(right, top, 0),
                    new Point3d(right, bottom, 0), new Point3d(left, bottom, 0), new Point3d(left, top, 0)]);
                if (!fills.TryGetValue(cell.Style.FillColor, out var bucket))
                {
                    fills[cell.Style.FillColor] = bucket = [];
                }
                bucket.Add(fill);
            }

            // AddBorder skips zero weights and drops an edge that a neighbouring cell already
            // added with the same weight and colour.
            AddBorder(geometry, attributes, edgeKeys, left, top, right, top, cell.Style.TopWeight, Color.Black);
            AddBorder(geometry, attributes, edgeKeys, right, top, right, bottom, cell.Style.RightWeight, Color.Black);
            AddBorder(geometry, attributes, edgeKeys, right, bottom, left, bottom, cell.Style.BottomWeight, Color.Black);
            AddBorder(geometry, attributes, edgeKeys, left, bottom, left, top, cell.Style.LeftWeight, Color.Black);

            if (!string.IsNullOrEmpty(cell.DisplayText))
            {
                var textHeight = Math.Max(MinimumTextHeight, cell.Style.FontPoints * pointsToMm);
                // General and Left both anchor at the left padding; vertically, Bottom is the
                // default.
                var textX = cell.Style.Horizontal switch
                {
                    CellHorizontal.Center => (left + right) / 2.0,
                    CellHorizontal.Right => right - MinimumPadding,
                    _ => left + MinimumPadding
                };
                var textY = cell.Style.Vertical switch
                {
                    CellVertical.Center => (top + bottom) / 2.0,
                    CellVertical.Top => top - MinimumPadding,
                    _ => bottom + MinimumPadding
                };
                // The same width rule as in EnsureVerticalTextFit, so the lines wrapped here match
                // those whose height was allowed for; the 0.1 floor keeps the width positive for
                // very narrow cells.
                var availableWidth = Math.Max(0.1, right - left - MinimumTextHeight);
                var displayText = cell.Style.WrapText
                    ? WrapToWidth(cell.DisplayText, cell.Style, textHeight, availableWidth)
                    : cell.DisplayText;
                var text = new TextEntity
                {
                    PlainText = displayText,
                    TextHeight = textHeight,
                    Plane = new Plane(new Point3d(textX, textY, 0), Vector3d.ZAxis)
                };
                ApplyFont(text, cell.Style);
                // The alignment follows the same cases as the anchor point, so the text sits on
                // the padded edge or the centre it was placed at.
                text.TextHorizontalAlignment = cell.Style.Horizontal switch
                {
                    CellHorizontal.Center => TextHorizontalAlignment.Center,
                    CellHorizontal.Right => TextHorizontalAlignment.Right,
                    _ => TextHorizontalAlignment.Left
                };
                text.TextVerticalAlignment = cell.Style.Vertical switch
                {
                    CellVertical.Center => TextVerticalAlignment.Middle,
                    CellVertical.Top => TextVerticalAlignment.Top,
                    _ => TextVerticalAlignment.Bottom
                };
                Add(geometry, attributes, text, cell.Style.FontColor);
            }
        }

        List<GeometryBase> filledGeometry = [];
        List<ObjectAttributes> filledAttributes = [];
        // Each colour's rectangles are hatched together with pattern index 0, and every resulting
        // hatch gets that colour.
        foreach (var fill in fills)
        {
            foreach (var hatch in Hatch.Create(fill.Value, 0, 0.0, 1.0, doc.ModelAbsoluteTolerance))
            {
                Add(filledGeometry, filledAttributes, hatch, fill.Key);
            }
        }
        // Fills go to the front of both lists in the same order, so they come before borders and
        // text and the lists stay index-aligned.
        geometry.InsertRange(0, filledGeometry);
        attributes.InsertRange(0, filledAttributes);

        // x[^1] is the table's total width, so after this shift the table spans negative X, with
        // its right edge on the Y axis and its top on the X axis.
        var translation = Transform.Translation(-x[^1], 0, 0);
        foreach (var item in geometry)
        {
            item.Transform(translation);
        }
        return new BuiltTable(geometry, attributes);
    }

    private static void ApplyFont(TextEntity text, CellStyle style)
    {
        text.SetFacename(true, style.FontName);
        text.SetBold(style.Bold);
        text.SetItalic(style.Italic);
        text.SetUnderline(style.Underline);
    }

    /// <summary>
    /// Grows rowHeights in place so each anchor cell's text, wrapped as Build will wrap it, fits
    /// its merged rows with MinimumTextHeight to spare. Cells are handled in order, so a later cell
    /// sees the growth that earlier cells caused.
    /// </summary>
    private static void EnsureVerticalTextFit(ExcelRangeSnapshot source, double[] rowHeights,
        IReadOnlyList<double> columnWidths, double pointsToMm)
    {
        var x = Prefix(columnWidths);
        foreach (var cell in source.Cells.Where(c => c.IsMergeAnchor && !string.IsNullOrEmpty(c.DisplayText)))
        {
            var lastRow = Math.Min(rowHeights.Length, cell.Row + cell.MergeRows);
            var lastColumn = Math.Min(columnWidths.Count, cell.Column + cell.MergeColumns);
            // An anchor lying outside the grid spans no rows or columns and is skipped.
            if (lastRow <= cell.Row || lastColumn <= cell.Column)
            {
                continue;
            }

            var availableHeight = 0.0;
            for (var row = cell.Row; row < lastRow; row++)
            {
                availableHeight += rowHeights[row];
            }

            var textHeight = Math.Max(MinimumTextHeight, cell.Style.FontPoints * pointsToMm);
            var availableWidth = Math.Max(0.1, x[lastColumn] - x[cell.Column] - MinimumTextHeight);
            var displayText = cell.Style.WrapText
                ? WrapToWidth(cell.DisplayText, cell.Style, textHeight, availableWidth)
                : cell.DisplayText;
            var text = new TextEntity
            {
                PlainText = displayText,
                TextHeight = textHeight,
                Plane = Plane.WorldXY
            };
            ApplyFont(text, cell.Style);
            // The Y extent of the measured box gives the height of the text block, and it is never
            // taken as less than one text height.
            var requiredHeight = Math.Max(text.GetBoundingBox(true).Diagonal.Y, textHeight) + MinimumTextHeight;
            if (requiredHeight <= availableHeight)
            {
                continue;
            }

            // The shortfall is shared equally across the spanned rows: needing 12 mm in two rows
            // totalling 10 mm adds 1 mm to each.
            var extra = (requiredHeight - availableHeight) / (lastRow - cell.Row);
            for (var row = cell.Row; row < lastRow; row++)
            {
                rowHeights[row] += extra;
            }
        }
    }

    /// <summary>
    /// Greedy word wrap: each source line is split on spaces, so runs of spaces collapse, and words
    /// are joined while the measured width fits. A word wider than the width by itself stays whole
    /// on its own line, and a blank source line stays as an empty line.
    /// </summary>
    private static string WrapToWidth(string value, CellStyle style, double textHeight, double availableWidth)
    {
        List<string> lines = [];
        // Normalising CRLF and CR first makes every line break a single split point.
        var sourceLines = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var sourceLine in sourceLines)
        {
            var words = sourceLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                lines.Add(string.Empty);
                continue;
            }

            var current = words[0];
            for (var i = 1; i < words.Length; i++)
            {
                var candidate = current + " " + words[i];
                if (MeasureTextWidth(candidate, style, textHeight) <= availableWidth)
                {
                    current = candidate;
                }
                else
                {
                    lines.Add(current);
                    current = words[i];
                }
            }
            lines.Add(current);
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Width is the X extent of the Rhino text's bounding box with the cell's font applied, in
    /// model units.
    /// </summary>
    private static double MeasureTextWidth(string value, CellStyle style, double textHeight)
    {
        var text = new TextEntity
        {
            PlainText = value,
            TextHeight = textHeight,
            Plane = Plane.WorldXY
        };
        ApplyFont(text, style);
        return text.GetBoundingBox(true).Diagonal.X;
    }

    /// <summary>
    /// Returns the factor all columns are multiplied by: the largest ratio of Rhino text width plus
    /// MinimumTextHeight to the cell's width in model units. Only single-line cells whose text fits
    /// inside their column span in Excel count. For 30 mm of text in a 20 mm span, the ratio is
    /// 32.5 / 20 = 1.625.
    /// </summary>
    private static double CalculateHorizontalMetric(ExcelRangeSnapshot source,
        IReadOnlyList<double> baseWidths, double pointsToMm)
    {
        var basePrefix = Prefix(baseWidths);
        var metric = MinimumExcelToRhinoHorizontalMetric;
        // The 1×1 bitmap only supplies a Graphics for GDI text measurement.
        using var bitmap = new Bitmap(1, 1);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.PageUnit = GraphicsUnit.Pixel;
        foreach (var cell in source.Cells.Where(c => c.IsMergeAnchor && !c.Style.WrapText &&
                     !c.Style.ShrinkToFit && !string.IsNullOrWhiteSpace(c.DisplayText)))
        {
            var lastColumn = Math.Min(baseWidths.Count, cell.Column + cell.MergeColumns);
            var availableWidth = basePrefix[lastColumn] - basePrefix[cell.Column];
            if (availableWidth <= 0)
            {
                continue;
            }

            var spanPoints = 0.0;
            for (var column = cell.Column; column < lastColumn; column++)
            {
                spanPoints += source.ColumnWidths[column];
            }

            // Text that would already overflow its Excel cell may not widen the columns.
            if (!FitsInsideExcelCell(graphics, cell, spanPoints))
            {
                continue;
            }

            var textHeight = Math.Max(MinimumTextHeight, cell.Style.FontPoints * pointsToMm);
            var text = new TextEntity
            {
                PlainText = cell.DisplayText,
                TextHeight = textHeight,
                Plane = Plane.WorldXY
            };
            ApplyFont(text, cell.Style);
            var textWidth = text.GetBoundingBox(true).Diagonal.X;
            // Text that measures no width gives no ratio and is skipped.
            if (textWidth <= 0)
            {
                continue;
            }

            metric = Math.Max(metric, (textWidth + MinimumTextHeight) / availableWidth);
        }
        return metric;
    }

    /// <summary>
    /// Measures each line of the cell text with GDI in the cell's font, bold and italic, converts
    /// the widest line from pixels to points, and adds the padding. At 96 DPI an 80-pixel line is
    /// 60 points, or 64 with padding, which fits a 64-point span.
    /// </summary>
    private static bool FitsInsideExcelCell(Graphics graphics, ExcelCell cell, double spanPoints)
    {
        var style = System.Drawing.FontStyle.Regular;
        if (cell.Style.Bold)
        {
            style |= System.Drawing.FontStyle.Bold;
        }
        if (cell.Style.Italic)
        {
            style |= System.Drawing.FontStyle.Italic;
        }

        try
        {
            using var font = new System.Drawing.Font(cell.Style.FontName, (float)cell.Style.FontPoints, style, GraphicsUnit.Point);
            using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Typographic format, so no extra GDI margins are added, and trailing spaces are
            // counted in the width.
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            var maxLineWidth = cell.DisplayText.Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
                .Select(line => graphics.MeasureString(line, font, int.MaxValue, format).Width)
                .DefaultIfEmpty(0)
                .Max();
            return maxLineWidth * 72.0 / graphics.DpiX + ExcelCellHorizontalPaddingPoints <= spanPoints;
        }
        catch (ArgumentException)
        {
            // A font or measurement argument that is rejected counts as not fitting, so that cell
            // leaves the factor alone.
            return false;
        }
    }

    /// <summary>
    /// Running totals with a leading zero, one entry longer than the input: [3, 4] gives [0, 3, 7].
    /// Entry i is the start of item i, and the last entry is the total.
    /// </summary>
    private static double[] Prefix(IReadOnlyList<double> values)
    {
        var prefix = new double[values.Count + 1];
        for (var i = 0; i < values.Count; i++)
        {
            prefix[i + 1] = prefix[i] + values[i];
        }
        return prefix;
    }

    /// <summary>
    /// Adds one line per distinct edge, with its plot weight taken from the object; a weight of
    /// zero or less means no border.
    /// </summary>
    private static void AddBorder(List<GeometryBase> geometry, List<ObjectAttributes> attributes,
        HashSet<EdgeKey> keys, double x1, double y1, double x2, double y2, double weight, Color color)
    {
        if (weight <= 0)
        {
            return;
        }
        var key = EdgeKey.Create(x1, y1, x2, y2, weight, color.ToArgb());
        if (!keys.Add(key))
        {
            return;
        }
        var attribs = MakeAttributes(color);
        attribs.PlotWeightSource = ObjectPlotWeightSource.PlotWeightFromObject;
        attribs.PlotWeight = weight;
        geometry.Add(new LineCurve(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)));
        attributes.Add(attribs);
    }

    private static void Add(List<GeometryBase> geometry, List<ObjectAttributes> attributes,
        GeometryBase item, Color color)
    {
        geometry.Add(item);
        attributes.Add(MakeAttributes(color));
    }

    /// <summary>
    /// Colour is taken from the object rather than the layer.
    /// </summary>
    private static ObjectAttributes MakeAttributes(Color color) => new()
    {
        ColorSource = ObjectColorSource.ColorFromObject,
        ObjectColor = color
    };

    /// <summary>
    /// Identity of a drawn edge, used to skip duplicates; Create orders the endpoints so a segment
    /// gives the same key whichever way it is drawn.
    /// </summary>
    private readonly record struct EdgeKey(double X1, double Y1, double X2, double Y2,
        double Weight, int Argb)
    {
        public static EdgeKey Create(double x1, double y1, double x2, double y2,
            double weight, int argb)
        {
            // Endpoints are ordered by X, then by Y. A right edge from (r, t) to (r, b) and the
            // neighbour's left edge from (r, b) to (r, t) both become (r, b, r, t), because b lies
            // below t. The comparison is exact, which works because both edges come from the same
            // running-total values.
            return x1 < x2 || (x1 == x2 && y1 <= y2)
                ? new EdgeKey(x1, y1, x2, y2, weight, argb)
                : new EdgeKey(x2, y2, x1, y1, weight, argb);
        }
    }
}
