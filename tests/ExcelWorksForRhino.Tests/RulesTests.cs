/*
 * Tests two parts of the plug-in. OpenXmlStyleReader reads cell styles from a saved .xlsx file,
 * and RhinoTableBuilder turns a range snapshot into Rhino geometry. The style test writes a
 * workbook with ClosedXML, then edits its styles.xml directly so that one cell's alignment can
 * only come from the named style. The reader gets the workbook and worksheet as dynamic objects
 * that carry only FullName, SaveCopyAs and Name. The layout test builds a snapshot of one row and
 * three columns, then checks the draw order, the grid lines and where each text is anchored.
 */
using System.Drawing;
using System.Dynamic;
using System.IO.Compression;
using System.Xml.Linq;
using ClosedXML.Excel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ExcelWorksForRhino.Tests;

public sealed class RulesTests
{
    [Fact]
    public void SavedStylesResolveThemeTintsIndexedColoursNamedAlignmentAndConditionalCells()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Styles.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Sheet");
            sheet.Cell("A1").Style.Font.FontColor = XLColor.FromTheme(XLThemeColor.Accent1, 0.4);
            sheet.Cell("B1").Style.Fill.BackgroundColor = XLColor.FromIndex(2);
            sheet.Cell("C1").Value = "plain";
            sheet.Range("D1:D2").AddConditionalFormat().WhenGreaterThan(1).Fill.SetBackgroundColor(XLColor.Red);
            book.SaveAs(path);
        }
        // The named style is centred, and the plain cell's format (as Excel writes it) has no
        // alignment of its own, so it inherits the named style's.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("xl/styles.xml")!;
            XDocument styles;
            using (var stream = entry.Open())
                styles = XDocument.Load(stream);
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            styles.Descendants(main + "cellStyleXfs").Single().Elements().First()
                .Add(new XElement(main + "alignment", new XAttribute("horizontal", "center")));
            // Removes the alignment element from the first cell format; the null-forgiving access
            // throws if that element is absent.
            styles.Descendants(main + "cellXfs").Single().Elements().First().Element(main + "alignment")!.Remove();
            // Deleting the entry and creating it again means the saved entry holds only the new
            // XML.
            entry.Delete();
            using var output = zip.CreateEntry("xl/styles.xml").Open();
            styles.Save(output);
        }
        dynamic workbook = new ExpandoObject();
        workbook.FullName = path;
        // SaveCopyAs copies the saved file to whatever path it is given.
        workbook.SaveCopyAs = (Action<string>)(copy => File.Copy(path, copy));
        dynamic worksheet = new ExpandoObject();
        worksheet.Name = "Sheet";

        using OpenXmlStyleReader reader = OpenXmlStyleReader.TryCreate(workbook, worksheet);
        // TryGet takes the row first and then the column, so (1, 2) is B1, and its indexed colour
        // 2 is expected to read as red.
        Assert.True(reader.TryGet(1, 1, out var themed));
        Assert.Equal(Color.FromArgb(0x95, 0xB3, 0xD7).ToArgb(), themed!.FontColor.ToArgb());
        Assert.True(reader.TryGet(1, 2, out var indexed));
        Assert.Equal(Color.Red.ToArgb(), indexed!.FillColor.ToArgb());
        Assert.True(reader.TryGet(1, 3, out var plain));
        Assert.Equal(CellHorizontal.Center, plain!.Horizontal);
        // D2, at row 2 and column 4, lies inside the conditional-format range, and no style is
        // expected for it.
        Assert.False(reader.TryGet(2, 4, out _));

        // Once the path has an .xls extension, TryCreate gives null instead of a reader.
        workbook.FullName = Path.ChangeExtension(path, ".xls");
        Assert.Null(OpenXmlStyleReader.TryCreate(workbook, worksheet));
    }

    /// <summary>
    /// Every cell shares the same font, size, colour and four 0.35 values; only the alignment,
    /// wrapping and fill change from cell to cell.
    /// </summary>
    private static CellStyle Style(CellHorizontal horizontal, CellVertical vertical, bool wrap = false, Color? fill = null)
        => new("Arial", 11, false, false, false, Color.Black, fill ?? Color.Transparent, horizontal, vertical,
            wrap, false, 0.35, 0.35, 0.35, 0.35);

    [Fact]
    public void TheTableEndsOnItsInsertionPointWithFillsBeneathAnchoredTextAndSharedEdgesOnce()
    {
        var snapshot = new ExcelRangeSnapshot("/b.xlsx", "b.xlsx", "S", "$A$1:$C$1", [48, 48, 48], [20],
        [
            new ExcelCell(0, 0, "Sawn and planed on site", Style(CellHorizontal.General, CellVertical.Bottom, wrap: true)),
            new ExcelCell(0, 1, "C", Style(CellHorizontal.Center, CellVertical.Center, fill: Color.Yellow)),
            new ExcelCell(0, 2, "R", Style(CellHorizontal.Right, CellVertical.Top))
        ]);
        using var doc = RhinoDoc.Create(null);
        var geometry = new RhinoTableBuilder().Build(doc, snapshot).Geometry;

        // The fill hatch comes first in the geometry, so it is drawn beneath the lines and text.
        Assert.IsType<Hatch>(geometry[0]);
        var lines = geometry.OfType<LineCurve>().ToList();
        // Three cells in one row have 4 vertical edges and 3 top plus 3 bottom edges, which makes
        // 10 lines when each shared edge is drawn once.
        Assert.Equal(10, lines.Count);
        var xs = lines.SelectMany(line => new[] { line.PointAtStart.X, line.PointAtEnd.X }).Distinct().Order().ToArray();
        var bottom = lines.Min(line => line.PointAtStart.Y);
        // The top-right corner sits at the origin, so the table extends toward negative X and
        // negative Y.
        Assert.Equal(0, xs[^1], 9);
        Assert.Equal(0, lines.Max(line => line.PointAtStart.Y), 9);

        var texts = geometry.OfType<TextEntity>().ToArray();
        // The top-right aligned cell is anchored 1.25 inward from the table's top-right corner on
        // both axes.
        Assert.Equal((-1.25, -1.25, TextHorizontalAlignment.Right, TextVerticalAlignment.Top),
            (texts[2].Plane.Origin.X, texts[2].Plane.Origin.Y, texts[2].TextHorizontalAlignment, texts[2].TextVerticalAlignment));
        // The centred cell is anchored at the middle of its column and halfway down the row.
        Assert.Equal(((xs[1] + xs[2]) / 2, bottom / 2, TextHorizontalAlignment.Center),
            (texts[1].Plane.Origin.X, texts[1].Plane.Origin.Y, texts[1].TextHorizontalAlignment));
        // The wrapped text breaks into lines, and its row grows past the 5 mm that 20 pt gives.
        Assert.Equal("Sawn and\nplaned\non site", texts[0].PlainText);
        Assert.True(bottom < -5);
    }
}
