using ClosedXML.Excel;
using Eto.Forms;
using Excel;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ExcelWorksForRhino.Tests;

public sealed class LinkTests : IDisposable
{
    private readonly Host _host = new();
    private readonly Excel.Application _excel = new();
    private readonly string _path;
    private readonly ExcelWorksPanel _panel;

    public LinkTests()
    {
        _path = Path.Combine(_host.Folder, "Quarterly Budget Summary 2026.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Sheet");
            sheet.Cell("A1").Value = "Item";
            sheet.Cell("A1").Style.Font.Bold = true;
            sheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.Yellow;
            sheet.Cell("B1").Value = "Cost";
            sheet.Cell("A2").Value = "Timber";
            sheet.Cell("B2").Value = 1234.5;
            sheet.Cell("B2").Style.NumberFormat.Format = "#,##0.00";
            sheet.Cell("C2").Value = "Sawn and planed on site";
            sheet.Cell("C2").Style.Alignment.WrapText = true;
            sheet.Range("A3:B3").Merge().Value = "Total";
            sheet.Range("A1:C3").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            sheet.Range("A1:C3").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            book.SaveAs(_path);
        }
        _excel.Workbooks.Open(_path);
        RunningObjectTable.Register("Excel.Application", _excel);
        LicensingService.Instance.StartTrial();
        _panel = _host.OpenPanel();
    }

    public void Dispose()
    {
        RunningObjectTable.Revoke("Excel.Application");
        _host.Dispose();
    }

    private Button Button(string text) => Host.Find<Button>(_panel, text);

    private static IEnumerable<GeometryBase> Geometry(int definition)
        => Host.Doc.InstanceDefinitions[definition]!.GetObjects().Select(item => item.Geometry!);

    [Fact]
    public async Task AddingALinkBuildsTheBlockAtThePickedPoint()
    {
        _host.Answer("A1:C3", "10,20,0");
        await Host.Click(Button("Add New Excel Link"));

        var instance = Assert.IsType<InstanceObject>(Assert.Single(Host.Doc.Objects.GetObjectList(ObjectType.InstanceReference)));
        Assert.Equal("EW_Quarterly_Budget_Summary_2026_Sheet_A1_C3", instance.InstanceDefinition.Name);
        Assert.Equal(new Point3d(10, 20, 0), instance.InsertionPoint);
        var geometry = Geometry(instance.InstanceDefinition.Index).ToList();
        Assert.Equal(["Item", "Cost", "Timber", "1,234.50", "Total"],
            geometry.OfType<TextEntity>().Select(text => text.PlainText).Where(text => !text.StartsWith("Sawn")));
        Assert.Single(geometry.OfType<Hatch>());
        Assert.NotEmpty(geometry.OfType<LineCurve>());
        Assert.Contains("\"SchemaVersion\":1", instance.Attributes.GetUserString("ExcelWorks.Link"));
        var row = Assert.IsType<LinkRow>(Assert.Single(_panel.Children.OfType<GridView>().Single().DataStore));
        Assert.Equal(("Quarterly Budget Sum…", "Sheet_A1:C3"), (row.FileName, row.TabRange));
        Assert.NotNull(Host.Find<Label>(_panel, "Ready"));
    }
}
