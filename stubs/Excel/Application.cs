// Stand-in for a running Excel (which cannot run here): the parts of Excel's object model that
// ExcelWorks reaches through late binding, over real .xlsx workbooks opened with ClosedXML.
// Excel's constants are used for alignments, borders and fills. Not rebuilt: conditional formats
// are not evaluated (DisplayFormat is the cell's own format) and theme colour tints are ignored.
using System.Globalization;
using ClosedXML.Excel;

namespace Excel;

public sealed class Application
{
    public bool Visible { get; set; }
    public Workbooks Workbooks { get; } = new();

    /// <summary>
    /// Excel's range prompt: writes the prompt and reads an address such as A1:C4, Sheet2!B2:D5 or
    /// A1:B2,D4 from the console, on the active sheet of the last opened workbook. An empty line
    /// returns false, as Excel does on Cancel.
    /// </summary>
    public object InputBox(string Prompt, string Title, int Type)
    {
        Console.WriteLine($"[{Title}] {Prompt}");
        var line = Console.ReadLine()?.Trim();
        if (string.IsNullOrEmpty(line))
            return false;
        var workbook = Workbooks.Active ?? throw new InvalidOperationException("No workbook is open.");
        var parts = line.Split('!', 2);
        var sheet = parts.Length == 2
            ? workbook.Worksheets[parts[0].Trim('\'')]
            : new Worksheet(workbook, workbook.Book.Worksheets.FirstOrDefault(item => item.TabActive) ?? workbook.Book.Worksheet(1));
        return sheet.Range[parts[^1]];
    }
}

public sealed class Workbooks
{
    private readonly List<Workbook> _open = [];

    public int Count => _open.Count;
    public Workbook this[int index] => _open[index - 1];
    internal Workbook? Active => _open.LastOrDefault();

    public Workbook Open(string Filename)
    {
        var workbook = new Workbook(Path.GetFullPath(Filename));
        _open.Add(workbook);
        return workbook;
    }
}

public sealed class Workbook(string fullName)
{
    internal XLWorkbook Book { get; } = new(fullName);
    public string FullName => fullName;
    public string Name => Path.GetFileName(fullName);
    public Sheets Worksheets => new(this);

    /// <summary>Writes a real .xlsx copy of the workbook as it now stands.</summary>
    public void SaveCopyAs(string Filename)
    {
        using var stream = File.Create(Filename);
        Book.SaveAs(stream);
    }
}

public sealed class Sheets(Workbook workbook)
{
    public Worksheet this[string name] => new(workbook, workbook.Book.Worksheet(name));
}

public sealed class Worksheet(Workbook parent, IXLWorksheet sheet)
{
    internal IXLWorksheet Sheet => sheet;
    public Workbook Parent => parent;
    public string Name => sheet.Name;
    public RangeAddresses Range => new(this);
}

public sealed class RangeAddresses(Worksheet worksheet)
{
    /// <summary>An address with commas gives a range of several areas.</summary>
    public Range this[string address]
        => new(worksheet, address.Split(',').Select(area => worksheet.Sheet.Range(area.Replace("$", "").Trim())).ToArray());
}

public sealed class Range(Worksheet worksheet, IReadOnlyList<IXLRange> areas)
{
    private IXLRange Area => areas[0];
    private IXLCell First => Area.FirstCell();
    private IXLStyle Style => First.Style;

    public Worksheet Worksheet => worksheet;
    public Collection<Range> Areas => new(areas.Count, index => new Range(worksheet, [areas[index - 1]]));
    public int Row => Area.RangeAddress.FirstAddress.RowNumber;
    public int Column => Area.RangeAddress.FirstAddress.ColumnNumber;
    public Collection<Range> Rows => new(Area.RowCount(), index => Part(Row + index - 1, Column, Row + index - 1, LastColumn));
    public Collection<Range> Columns => new(Area.ColumnCount(), index => Part(Row, Column + index - 1, LastRow, Column + index - 1));
    public Cells Cells => new((row, column) => Part(Row + row - 1, Column + column - 1, Row + row - 1, Column + column - 1));
    private int LastRow => Area.RangeAddress.LastAddress.RowNumber;
    private int LastColumn => Area.RangeAddress.LastAddress.ColumnNumber;

    /// <summary>Row heights in points.</summary>
    public double Height => Enumerable.Range(Row, LastRow - Row + 1).Sum(row => worksheet.Sheet.Row(row).Height);

    /// <summary>Column widths in points: characters of 7 pixels plus 5 pixels of padding, at 0.75 points a pixel.</summary>
    public double Width => Enumerable.Range(Column, LastColumn - Column + 1).Sum(column => (worksheet.Sheet.Column(column).Width * 7 + 5) * 0.75);

    /// <summary>A scalar for one cell, else a 1-based two-dimensional array; setting it sets the first cell.</summary>
    public object? Value2
    {
        get
        {
            if (Area.RowCount() == 1 && Area.ColumnCount() == 1)
                return Value(First.Value);
            var values = (object?[,])Array.CreateInstance(typeof(object), [Area.RowCount(), Area.ColumnCount()], [1, 1]);
            foreach (var cell in Area.Cells(false))
                values[cell.Address.RowNumber - Row + 1, cell.Address.ColumnNumber - Column + 1] = Value(cell.Value);
            return values;
        }
        set => First.Value = XLCellValue.FromObject(value);
    }

    public string Text => First.GetFormattedString();

    public string Address => Area.RowCount() == 1 && Area.ColumnCount() == 1
        ? First.Address.ToStringFixed()
        : Area.RangeAddress.ToStringFixed();

    public bool MergeCells => First.IsMerged();
    public Range MergeArea => MergeCells ? new Range(worksheet, [First.MergedRange()]) : this;
    public Collection<object> FormatConditions => new(worksheet.Sheet.ConditionalFormats
        .Count(format => format.Ranges.Any(range => range.Contains(First))), _ => new object());
    public Range DisplayFormat => this;

    public Font Font => new(Style.Font, Color(Style.Font.FontColor));
    public Interior Interior => new(Style.Fill.PatternType == XLFillPatternValues.None ? -4142 : 1, Color(Style.Fill.BackgroundColor));

    public int HorizontalAlignment => Style.Alignment.Horizontal switch
    {
        XLAlignmentHorizontalValues.Left => -4131,
        XLAlignmentHorizontalValues.Center => -4108,
        XLAlignmentHorizontalValues.Right => -4152,
        _ => 1
    };

    public int VerticalAlignment => Style.Alignment.Vertical switch
    {
        XLAlignmentVerticalValues.Top => -4160,
        XLAlignmentVerticalValues.Center => -4108,
        _ => -4107
    };

    public bool WrapText => Style.Alignment.WrapText;
    public bool ShrinkToFit => Style.Alignment.ShrinkToFit;

    /// <summary>Borders[7] left, [8] top, [9] bottom, [10] right.</summary>
    public Collection<Border> Borders => new(10, index => new Border(index switch
    {
        7 => Style.Border.LeftBorder,
        8 => Style.Border.TopBorder,
        9 => Style.Border.BottomBorder,
        10 => Style.Border.RightBorder,
        _ => XLBorderStyleValues.None
    }));

    private Range Part(int top, int left, int bottom, int right) => new(worksheet, [worksheet.Sheet.Range(top, left, bottom, right)]);

    /// <summary>The colour as Excel's OLE value (blue, green, red from high to low byte).</summary>
    private int Color(XLColor color)
    {
        var resolved = color.ColorType == XLColorType.Theme
            ? worksheet.Parent.Book.Theme.ResolveThemeColor(color.ThemeColor).Color
            : color.Color;
        return resolved.R | resolved.G << 8 | resolved.B << 16;
    }

    private static object? Value(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank => null,
        XLDataType.Boolean => value.GetBoolean(),
        XLDataType.Number => value.GetNumber(),
        XLDataType.DateTime => value.GetDateTime().ToOADate(),
        XLDataType.TimeSpan => value.GetTimeSpan().TotalDays,
        _ => value.ToString(CultureInfo.CurrentCulture)
    };
}

/// <summary>A 1-based collection: Count and an indexer.</summary>
public sealed class Collection<T>(int count, Func<int, T> item)
{
    public int Count => count;
    public T this[int index] => index >= 1 && index <= count ? item(index) : throw new IndexOutOfRangeException();
}

public sealed class Cells(Func<int, int, Range> cell)
{
    public Range this[int row, int column] => cell(row, column);
}

public sealed class Font(IXLFont font, int color)
{
    public string Name => font.FontName;
    public double Size => font.FontSize;
    public bool Bold => font.Bold;
    public bool Italic => font.Italic;
    /// <summary>xlUnderlineStyleNone (-4142), else xlUnderlineStyleSingle (2).</summary>
    public int Underline => font.Underline == XLFontUnderlineValues.None ? -4142 : 2;
    public int Color => color;
}

public sealed class Interior(int pattern, int color)
{
    public int Pattern => pattern;
    public int Color => color;
}

public sealed class Border(XLBorderStyleValues style)
{
    /// <summary>xlNone (-4142), else xlContinuous (1).</summary>
    public int LineStyle => style == XLBorderStyleValues.None ? -4142 : 1;

    /// <summary>xlHairline 1, xlThin 2, xlMedium -4138, xlThick 4.</summary>
    public int Weight => style switch
    {
        XLBorderStyleValues.Hair => 1,
        XLBorderStyleValues.Medium or XLBorderStyleValues.MediumDashed or XLBorderStyleValues.MediumDashDot
            or XLBorderStyleValues.MediumDashDotDot or XLBorderStyleValues.SlantDashDot => -4138,
        XLBorderStyleValues.Thick or XLBorderStyleValues.Double => 4,
        _ => 2
    };
}
