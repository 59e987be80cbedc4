// The host's part: start the stand-in Rhino, load the plug-in from its built assembly, run the
// ExcelWorks command and write out what the host then shows.
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime.InProcess;
using Rhino.UI;

using var core = new RhinoCore();
var path = Path.Combine(AppContext.BaseDirectory, "ExcelWorksForRhino.dll");
Console.WriteLine($"Load {Path.GetFileName(path)}: {PlugIn.LoadPlugIn(path, out var id)}");
RhinoApp.RunScript("ExcelWorks", true);

var panel = (Container?)Panels.GetPanel(typeof(ExcelWorksForRhino.ExcelWorksPanel).GUID);
foreach (var control in panel?.Children ?? [])
{
    if (control is Label label)
        Console.WriteLine(label.Text);
    else if (control is Button button)
        Console.WriteLine($"[{button.Text.Replace('\n', ' ')}]{(button.Enabled ? "" : " (disabled)")}");
}
