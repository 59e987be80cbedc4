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
        // The spaces are what the name assertions test. They become underscores in the definition
        // name, and the grid cuts the name to 20 characters plus an ellipsis.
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
            // The merged A3:B3 yields one "Total" text and is the anchor read in the last test.
            sheet.Range("A3:B3").Merge().Value = "Total";
            sheet.Range("A1:C3").Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            sheet.Range("A1:C3").Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            // B3's thick right border lies on the merged cell's perimeter, which the last test
            // expects the anchor to take over.
            sheet.Cell("B3").Style.Border.RightBorder = XLBorderStyleValues.Thick;
            book.SaveAs(_path);
        }
        _excel.Workbooks.Open(_path);
        // It is registered after opening, so the panel finds an Excel that already holds the
        // workbook.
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
    private GridView Grid => _panel.Children.OfType<GridView>().Single();
    /// <summary>
    /// Assert.Single fails unless the grid holds exactly one link row.
    /// </summary>
    private LinkRow Row => (LinkRow)Assert.Single(Grid.DataStore);
    private string Status => _panel.Children.OfType<Label>().Last().Text;
    private string Output => _host.Output.ToString();
    /// <summary>
    /// Only instance references are kept; the block's own geometry lives in its definition, not in
    /// the object table.
    /// </summary>
    private static IEnumerable<InstanceObject> Instances => Host.Doc.Objects.GetObjectList(ObjectType.InstanceReference).Cast<InstanceObject>();
    private static InstanceObject Instance => Assert.Single(Instances);

    private static IEnumerable<GeometryBase> Geometry(int definition)
        => Host.Doc.InstanceDefinitions[definition]!.GetObjects().Select(item => item.Geometry!);

    private static IEnumerable<string> Texts() => Geometry(Instance.InstanceDefinition.Index).OfType<TextEntity>().Select(text => text.PlainText);

    private Task AddLink()
    {
        // Two console lines are queued: the cell range, then the insertion point.
        _host.Answer("A1:C3", "10,20,0");
        return Host.Click(Button("Add New Excel Link"));
    }

    /// <summary>Runs a selected-link action until the panel reports its outcome.</summary>
    private async Task Run(string button)
    {
        Grid.SelectRow(0);
        Button(button).PerformClick();
        // Host.Until polls every 25 ms up to 400 times, about ten seconds, before it asserts.
        await Host.Until(() => Status is "Ready" or "Error" or "Cancelled");
    }

    [Fact]
    public async Task AddingALinkBuildsTheBlockAtThePickedPoint()
    {
        await AddLink();

        var instance = Instance;
        Assert.Equal("EW_Quarterly_Budget_Summary_2026_Sheet_A1_C3", instance.InstanceDefinition.Name);
        Assert.Equal(new Point3d(10, 20, 0), instance.InsertionPoint);
        var geometry = Geometry(instance.InstanceDefinition.Index).ToList();
        // 1234.5 shows as "1,234.50" through the #,##0.00 format. The wrapped C2 text is left out
        // of this ordered comparison.
        Assert.Equal(["Item", "Cost", "Timber", "1,234.50", "Total"],
            geometry.OfType<TextEntity>().Select(text => text.PlainText).Where(text => !text.StartsWith("Sawn")));
        Assert.Single(geometry.OfType<Hatch>());
        Assert.NotEmpty(geometry.OfType<LineCurve>());
        // The link is stored as JSON in the instance's "ExcelWorks.Link" user string, stamped with
        // schema version 1.
        Assert.Contains("\"SchemaVersion\":1", instance.Attributes.GetUserString("ExcelWorks.Link"));
        Assert.Equal(("Quarterly Budget Sum…", "Sheet_A1:C3"), (Row.FileName, Row.TabRange));
        Assert.Equal("Ready", Status);
    }

    [Fact]
    public async Task AddingStopsOnACancelSeveralAreasNoPointAndATakenRange()
    {
        var add = Button("Add New Excel Link");
        _host.Answer("");
        await Host.Click(add);
        Assert.Equal("Cancelled", Status);

        _host.Answer("A1:B2,D4");
        // Two areas separated by a comma are refused.
        await Host.Click(add);
        Assert.Contains("[ExcelWorks] Select one contiguous Excel cell range.", Output);

        _host.Answer("A1:C3", "");
        await Host.Click(add);
        Assert.Empty(Instances);
        // With no point given, no definition is created at all, so the table has nothing at index
        // 0.
        Assert.Null(Host.Doc.InstanceDefinitions[0]);

        // Four answers serve both clicks. The second click picks the same range, whose block name
        // is taken, and the stub's InstanceDefinitionTable.Add returns -1 for a name held by a
        // definition that is not deleted.
        _host.Answer("A1:C3", "0,0", "A1:C3", "5,5");
        await Host.Click(add);
        await Host.Click(add);
        Assert.Contains("[ExcelWorks] Could not create the ExcelWorks block definition.", Output);
        Assert.Equal(new Point3d(0, 0, 0), Instance.InsertionPoint);
        Assert.Null(Host.Doc.InstanceDefinitions[1]);
        Assert.Equal("Sheet_A1:C3", Row.TabRange);
    }

    [Fact]
    public async Task UpdatingRedrawsAChangedCellOfTheOpenWorkbook()
    {
        await AddLink();
        // Value2 edits the open workbook object, not the saved file, so the update must read the
        // live Excel.
        _excel.Workbooks[1].Worksheets["Sheet"].Range["A2"].Value2 = "Steel";
        await Run("Update Selected");
        Assert.Contains("Steel", Texts());
        Assert.DoesNotContain("Timber", Texts());

        // A new, empty Excel replaces the registration, so the linked workbook is no longer open.
        RunningObjectTable.Register("Excel.Application", new Excel.Application());
        await Run("Update Selected");
        Assert.Contains("[ExcelWorks] Open 'Quarterly Budget Summary 2026.xlsx' in Excel before updating this link.", Output);
    }

    [Fact]
    public async Task RedefiningPointsTheLinkAtTheNewRange()
    {
        await AddLink();
        _host.Answer("A1:B2");
        await Run("Redefine Selected");

        Assert.Equal(["Item", "Cost", "Timber", "1,234.50"], Texts());
        Assert.Equal("Sheet_A1:B2", Row.TabRange);
        Assert.Contains("\"Address\":\"$A$1:$B$2\"", Instance.Attributes.GetUserString("ExcelWorks.Link"));

        // An update run while a redefine waits for its range leaves the redefine its own dialog.
        var typing = new Typing();
        // Typing blocks each ReadLine until the test adds a line, so the redefine stays held at
        // its range prompt.
        Console.SetIn(typing);
        Grid.SelectRow(0);
        Button("Redefine Selected").PerformClick();
        var waiting = (Form)typeof(ExcelWorksPanel).GetField("_progressDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(_panel)!;
        await Run("Update Selected");
        Assert.True(waiting.Visible);
        // An empty line cancels the held redefine, which then closes its own dialog.
        typing.Lines.Add("");
        await Host.Until(() => !waiting.Visible);
        Assert.Equal("Cancelled", Status);
    }

    /// <summary>A console whose lines are typed while the test runs.</summary>
    private sealed class Typing : TextReader
    {
        public System.Collections.Concurrent.BlockingCollection<string> Lines { get; } = new();
        public override string? ReadLine() => Lines.Take();
    }

    [Fact]
    public async Task DeletingAsksThenRemovesTheBlockAndItsRow()
    {
        await AddLink();
        Grid.SelectRow(0);
        _host.Answer("n");
        Button("Delete Selected").PerformClick();
        Assert.Single(Instances);

        _host.Answer("y");
        Button("Delete Selected").PerformClick();
        Assert.Empty(Instances);
        // The stub's Delete only flags the definition, so index 0 still returns it, marked
        // deleted.
        Assert.True(Host.Doc.InstanceDefinitions[0]!.IsDeleted);
        Assert.Empty(Grid.DataStore);
    }

    [Fact]
    public async Task LinksAreKeptPerDocumentAndReadBackFromTheModel()
    {
        var model = Host.Doc;
        model.Path = Path.Combine(_host.Folder, "model.3dm");
        await AddLink();
        // A malformed entry and one with schema version 2 are added beside the real link; the
        // single link read back at the end shows both are skipped.
        PlugInTests.AddUserString(model, "{");
        PlugInTests.AddPersistedLink(model, "Sheet", "$A$1", schema: 2);
        // The model and its workbook move to another folder together.
        var moved = Path.Combine(Directory.CreateDirectory(Path.Combine(_host.Folder, "moved")).FullName, Path.GetFileName(_path));
        File.Move(_path, moved);
        model.Path = Path.Combine(_host.Folder, "moved", "model.3dm");

        // Creating a document makes it the active one in the stub, and the panel's grid, which
        // follows the active document, empties.
        using var other = Rhino.RhinoDoc.Create(null);
        var links = ExcelWorksPlugIn.Instance!.Links;
        Assert.Empty(links.GetLinks(other));
        Assert.Empty(Grid.DataStore);
        // Forget drops what is held for the model, so GetLinks reads the link back from the model
        // and resolves the moved workbook.
        links.Forget(model);
        Assert.Equal(moved, Assert.Single(links.GetLinks(model)).Source.WorkbookPath);
    }

    [Fact]
    public void AMergedBlockTakesTheBordersOfItsPerimeter()
    {
        _host.Answer("A3:C3");
        // PromptForRange reads the range from the console; Cells[0] is the merged A3:B3 anchor
        // spanning one row and two columns.
        var anchor = new ExcelComReader().PromptForRange().Cells[0];
        Assert.Equal((1, 2), (anchor.MergeRows, anchor.MergeColumns));
        // The 1.05 follows B3's thick right border, and the 0.7 follows the medium outside border
        // along row 3, not the thin inside ones.
        Assert.Equal(1.05, anchor.Style.RightWeight);
        Assert.Equal(0.7, anchor.Style.BottomWeight);
    }
}
