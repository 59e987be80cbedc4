using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime.InProcess;
using Rhino.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelWorksForRhino.Tests;

/// <summary>
/// The stand-in Rhino with the plug-in loaded, a fresh settings folder and the console as the
/// user's channel: Answer queues typed lines, Output holds what the host showed.
/// </summary>
internal sealed class Host : IDisposable
{
    private readonly RhinoCore _core;
    public StringWriter Output { get; } = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("excelworks-").FullName;

    public Host()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Console.SetOut(Output);
        Answer();
        HeadlessPlatform.ModalShown += OnModal;
        _core = new RhinoCore();
        PlugIn.LoadPlugIn(typeof(ExcelWorksPlugIn).Assembly.Location, out _);
    }

    public static RhinoDoc Doc => RhinoDoc.ActiveDoc;

    /// <summary>The user's hand in the next modal dialogs.</summary>
    public Action<Dialog>? Modal { get; set; }

    private void OnModal(Dialog dialog) => Modal?.Invoke(dialog);

    /// <summary>Writes the licence record; tests only write states that block use.</summary>
    public void WriteState(string json)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "ExcelWorks"));
        File.WriteAllText(Path.Combine(Folder, "ExcelWorks", "licence.json"), json);
    }

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    public void Answer(params string[] lines) => Console.SetIn(new StringReader(string.Join('\n', lines) + "\n"));

    public ExcelWorksPanel OpenPanel()
    {
        Assert.True(RhinoApp.RunScript("ExcelWorks", false));
        return (ExcelWorksPanel)Panels.GetPanel(ExcelWorksPanel.PanelId)!;
    }

    public static T Find<T>(Container container, string text) where T : Control
        => container.Children.OfType<T>().Single(control => Text(control)?.Replace('\n', ' ') == text);

    private static string? Text(Control control) => control switch
    {
        Button button => button.Text,
        Label label => label.Text,
        _ => null
    };

    /// <summary>Clicks and waits until the button is enabled again, when its async work is done.</summary>
    public static Task Click(Button button)
    {
        button.PerformClick();
        return Until(() => button.Enabled);
    }

    public void Dispose()
    {
        _core.Dispose();
        HeadlessPlatform.ModalShown -= OnModal;
        LicensingService.Instance.StopAutomaticValidation();
        Console.SetOut(new StreamWriter(Stream.Null));
        Directory.Delete(Folder, true);
    }
}
