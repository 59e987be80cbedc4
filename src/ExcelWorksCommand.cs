/*
 * Registers the ExcelWorks command, which opens the panel identified by ExcelWorksPanel.PanelId
 * and always reports success.
 */
using Rhino;
using Rhino.Commands;

namespace ExcelWorksForRhino;

/// The main command: show the ExcelWorks panel.
public sealed class ExcelWorksCommand : Command
{
    public override string EnglishName => "ExcelWorks";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Rhino.UI.Panels.OpenPanel(ExcelWorksPanel.PanelId);
        return Result.Success;
    }
}
