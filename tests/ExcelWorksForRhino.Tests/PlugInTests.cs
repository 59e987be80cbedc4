/*
 * Checks loading the ExcelWorks plug-in into an in-process Rhino core, and opening its panel
 * through a test host. Links are stored as JSON user strings on block instances in the active
 * document, and the plug-in reads them when it loads. The first test checks that loading reads the
 * links present at that moment, starts automatic licence validation, and stops it when the core is
 * disposed. The second test checks which panel buttons a freshly opened panel enables.
 */
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime.InProcess;
using Rhino.PlugIns;
using Rhino.UI;

namespace ExcelWorksForRhino.Tests;

public sealed class PlugInTests
{
    [Fact]
    public void LoadingRegistersThePanelLoadsLinksAndRunsValidationUntilShutdown()
    {
        // Point XDG_CONFIG_HOME at a new empty temporary directory before the core starts, so each
        // run begins with nothing already stored under it.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var core = new RhinoCore();
        // This link is added before the plug-in loads, so it is already in the model when the
        // links are read.
        AddPersistedLink(RhinoDoc.ActiveDoc, "Sheet1", "$A$1:$B$2");

        Assert.Equal(LoadPlugInResult.Success, PlugIn.LoadPlugIn(typeof(ExcelWorksPlugIn).Assembly.Location, out _));
        Assert.True(LicensingService.Instance.AutomaticValidationRunning);
        // Links were read at load: one added to the model afterwards is not seen until a reload.
        AddPersistedLink(RhinoDoc.ActiveDoc, "Sheet2", "$C$3");
        var links = ExcelWorksPlugIn.Instance!.Links;
        // The stored sheet "Sheet1" and address "$A$1:$B$2" give the label "Sheet1_A1:B2": the
        // dollar signs are dropped and the sheet name is joined with an underscore.
        Assert.Equal("Sheet1_A1:B2", Assert.Single(links.GetLinks(RhinoDoc.ActiveDoc)).Source.LinkLabel);
        Panels.OpenPanel(ExcelWorksPanel.PanelId);

        // Disposing the core is the shutdown, and validation must have stopped after it.
        core.Dispose();
        Assert.False(LicensingService.Instance.AutomaticValidationRunning);
    }

    [Fact]
    public void TheCommandOpensThePanelWithOnlyAddEnabled()
    {
        using var host = new Host();
        var panel = host.OpenPanel();

        Assert.Contains("Panel: ExcelWorks", host.Output.ToString());
        Assert.True(Host.Find<Button>(panel, "Add New Excel Link").Enabled);
        Assert.True(Host.Find<Button>(panel, "Options").Enabled);
        // The three actions that work on a selection are expected to be disabled.
        foreach (var action in new[] { "Update Selected", "Redefine Selected", "Delete Selected" })
            Assert.False(Host.Find<Button>(panel, action).Enabled);
        Assert.Equal("Ready", Host.Find<Label>(panel, "Ready").Text);
    }

    /// <summary>A block instance carrying a link's metadata, as a saved model holds it.</summary>
    internal static void AddPersistedLink(RhinoDoc doc, string sheet, string address, int schema = 1)
        => AddUserString(doc, $$"""
            {"SchemaVersion":{{schema}},"Id":"{{Guid.NewGuid()}}","WorkbookPath":"/nowhere/Book.xlsx","WorkbookName":"Book.xlsx","SheetName":"{{sheet}}","Address":"{{address}}"}
            """);

    /// <summary>
    /// Creates an empty block definition under a random name and places one instance of it at the
    /// origin. It then writes the JSON under the "ExcelWorks.Link" key on a duplicate of the
    /// instance's attributes, and commits that duplicate back to the document.
    /// </summary>
    internal static void AddUserString(RhinoDoc doc, string json)
    {
        var index = doc.InstanceDefinitions.Add(Guid.NewGuid().ToString(), "", Point3d.Origin, [], []);
        var instance = doc.Objects.FindId(doc.Objects.AddInstanceObject(index, Transform.Translation(0, 0, 0)))!;
        var attributes = instance.Attributes.Duplicate();
        attributes.SetUserString("ExcelWorks.Link", json);
        doc.Objects.ModifyAttributes(instance, attributes, true);
    }
}
