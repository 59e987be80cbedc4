/*
 * Acts as the Rhino plug-in entry point. It exposes itself through a static Instance and owns the
 * one LinkManager that the panel uses. On load it registers the panel and reloads links when a
 * document opens, is created or becomes active. It also drops a document's links on close and runs
 * licence validation until shutdown.
 */
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace ExcelWorksForRhino;

public sealed class ExcelWorksPlugIn : Rhino.PlugIns.PlugIn
{
    public static ExcelWorksPlugIn? Instance { get; private set; }
    public LinkManager Links { get; } = new();

    public ExcelWorksPlugIn()
    {
        Instance = this;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Panels.RegisterPanel(this, typeof(ExcelWorksPanel), "ExcelWorks", null);
        RhinoDoc.EndOpenDocument += (_, args) => Links.Reload(args.Document);
        RhinoDoc.NewDocument += (_, args) => Links.Reload(args.Document);
        RhinoDoc.ActiveDocumentChanged += (_, args) => Links.Reload(args.Document);
        RhinoDoc.CloseDocument += (_, args) => Links.Forget(args.Document);
        // The document events only fire on later changes, so the document already active at load
        // is read here.
        Links.Reload(RhinoDoc.ActiveDoc);
        LicensingService.Instance.StartAutomaticValidation();
        return LoadReturnCode.Success;
    }

    protected override void OnShutdown()
    {
        LicensingService.Instance.StopAutomaticValidation();
        base.OnShutdown();
    }
}
