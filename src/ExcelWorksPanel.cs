/*
 * Provides a Rhino panel that lists the active document's Excel links in a grid, with buttons to
 * add, update, redefine and delete links and to open options. Add, update and redefine first pass
 * the licence check in EnsureLicensed. They then run through RunAsync, which disables the clicked
 * button, opens a topmost progress dialog and awaits the LinkManager call. The LinkManager call
 * reports text back through SetStatus. SetStatus queues every UI write on the UI thread and turns
 * "row N of M" text into a percentage for both progress bars. The grid is rebuilt whenever the
 * manager raises Changed, and the handler is removed again in Dispose.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace ExcelWorksForRhino;

/// <summary>
/// PanelId reads this value through Type.GUID, so changing the literal gives the panel a different
/// identity.
/// </summary>
[Guid("fabce663-8945-45e8-b35e-4c815dc42b5d")]
public sealed class ExcelWorksPanel : Panel
{
    public static readonly Guid PanelId = typeof(ExcelWorksPanel).GUID;
    private const int ActionButtonWidth = 88;
    private readonly GridView _linksGrid;
    private readonly Button _updateSelected;
    private readonly Button _redefineSelected;
    private readonly Button _deleteSelected;
    private readonly Label _status;
    private readonly ProgressBar _panelProgress;
    /// <summary>
    /// Holds the dialog of the action now running, or null; SetStatus reaches it only through a
    /// null-conditional call.
    /// </summary>
    private BuildProgressDialog? _progressDialog;
    /// <summary>
    /// Kept so a second Options click brings back the open window instead of creating another.
    /// </summary>
    private ExcelWorksOptionsDialog? _optionsDialog;

    /// <summary>
    /// The null-forgiving Instance throws if the panel is built before the plug-in constructor has
    /// run.
    /// </summary>
    private LinkManager Manager => ExcelWorksPlugIn.Instance!.Links;

    public ExcelWorksPanel()
    {
        _linksGrid = new GridView { AllowMultipleSelection = true, AllowEmptySelection = true, ShowHeader = true, RowHeight = 24, Width = 450 };
        _updateSelected = ActionButton("Update\nSelected", Colors.LimeGreen);
        _redefineSelected = ActionButton("Redefine\nSelected", Colors.Orange);
        _deleteSelected = ActionButton("Delete\nSelected", Colors.Red);
        _status = new Label { Text = "Ready", TextColor = Colors.Gray };
        _panelProgress = new ProgressBar { MinValue = 0, MaxValue = 100, Value = 0 };

        _linksGrid.Columns.Add(new GridColumn { HeaderText = "File Name", Width = 215, Resizable = true, DataCell = new TextBoxCell { Binding = Binding.Property<LinkRow, string>(row => row.FileName) } });
        _linksGrid.Columns.Add(new GridColumn { HeaderText = "Tab & Range", Width = 235, Resizable = true, DataCell = new TextBoxCell { Binding = Binding.Property<LinkRow, string>(row => row.TabRange) } });

        var add = new Button { Text = "Add New\nExcel Link", Height = 44, Width = 96 };
        var options = new Button { Text = "Options", Height = 44, Width = 70 };

        // The Add button is passed to RunAsync so it stays disabled while the add runs.
        add.Click += async (_, _) => { if (EnsureLicensed()) await RunAsync(() => Manager.AddFromExcelAsync(RhinoDoc.ActiveDoc, SetStatus), add); };
        options.Click += (_, _) => ShowOptions();
        _updateSelected.Click += async (_, _) => await RunSelectedAsync(_updateSelected, false);
        _redefineSelected.Click += async (_, _) => await RunSelectedAsync(_redefineSelected, true);
        _deleteSelected.Click += async (_, _) => await DeleteSelectedAsync();
        _linksGrid.SelectionChanged += (_, _) => UpdateSelectionButtons();

        Content = new StackLayout { Padding = 8, Spacing = 6, Items =
        {
            new Label { Text = "ExcelWorks For Rhino", Font = new Font(SystemFont.Bold, 13), TextAlignment = TextAlignment.Center },
            new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5, Items = { add, _updateSelected, _redefineSelected, _deleteSelected, options } },
            new StackLayoutItem(_linksGrid, true),
            _panelProgress,
            _status
        }, MinimumSize = new Size(500, 230) };
        // Paired with the unsubscribe in Dispose; the first RefreshRows call fills the grid
        // immediately.
        Manager.Changed += OnLinksChanged;
        RefreshRows();
    }

    /// <summary>
    /// AsyncInvoke queues the refresh on the UI thread, whichever thread raised Changed.
    /// </summary>
    private void OnLinksChanged(object? sender, EventArgs e) => Application.Instance.AsyncInvoke(RefreshRows);

    /// <summary>
    /// The link manager outlives the panel, so its handler is removed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Manager.Changed -= OnLinksChanged;
        base.Dispose(disposing);
    }

    private static Button ActionButton(string text, Color color) => new()
    {
        Text = text,
        Width = ActionButtonWidth,
        Height = 44,
        BackgroundColor = color
    };

    private void ShowOptions()
    {
        if (_optionsDialog is not null && _optionsDialog.Visible)
        {
            _optionsDialog.ShowOwned(RhinoEtoApp.MainWindow);
            return;
        }

        _optionsDialog = new ExcelWorksOptionsDialog();
        // Clearing the field on close makes the next click build a fresh dialog.
        _optionsDialog.Closed += (_, _) => _optionsDialog = null;
        _optionsDialog.ShowOwned(RhinoEtoApp.MainWindow);
    }

    private void RefreshRows()
    {
        // Rebuilds every row from the active document, clipping each display name; the button
        // states are then recomputed against the new rows.
        _linksGrid.DataStore = Manager.GetLinks(RhinoDoc.ActiveDoc)
            .Select(link => new LinkRow(link, Clip(link.Source.DisplayName), link.Source.LinkLabel))
            .Cast<object>()
            .ToArray();
        UpdateSelectionButtons();
    }

    /// <summary>
    /// Returns a snapshot array, so a grid refresh during a running action cannot change the list
    /// being iterated.
    /// </summary>
    private IReadOnlyList<ExcelLink> SelectedLinks() => _linksGrid.SelectedItems
        .OfType<LinkRow>()
        .Select(row => row.Link)
        .ToArray();

    private void UpdateSelectionButtons()
    {
        bool hasSelection = SelectedLinks().Count > 0;
        _updateSelected.Enabled = hasSelection;
        _redefineSelected.Enabled = hasSelection;
        _deleteSelected.Enabled = hasSelection;
    }

    private async Task RunSelectedAsync(Button source, bool redefine)
    {
        var links = SelectedLinks();
        // An empty selection or a failed licence check returns before any progress dialog appears.
        if (links.Count == 0 || !EnsureLicensed())
            return;
        await RunAsync(async () =>
        {
            // Links update one at a time; the first exception stops the rest and reaches the catch
            // in RunAsync.
            foreach (var link in links)
                await Manager.UpdateAsync(RhinoDoc.ActiveDoc, link, redefine, SetStatus);
        }, source);
    }

    private async Task DeleteSelectedAsync()
    {
        var links = SelectedLinks();
        if (links.Count == 0)
            return;

        // For example, one selected link gives "Delete 1 selected ExcelWorks link?" and three give
        // "links".
        string noun = links.Count == 1 ? "link" : "links";
        // Any result other than Yes, including closing the box, cancels without deleting.
        if (MessageBox.Show(this, $"Delete {links.Count} selected ExcelWorks {noun}?", "Delete ExcelWorks Links", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes)
            return;

        _deleteSelected.Enabled = false;
        try
        {
            // Deletion is sequential, so a failure leaves the earlier links deleted and the later
            // ones kept.
            foreach (var link in links)
                Manager.Delete(RhinoDoc.ActiveDoc, link);
            SetStatus("Ready");
        }
        catch (Exception ex)
        {
            _status.Text = "Error";
            MessageBox.Show(ex.Message, "ExcelWorks", MessageBoxButtons.OK, MessageBoxType.Error, MessageBoxDefaultButton.Default);
        }
        finally
        {
            // Recomputes all three buttons from the selection that remains after deleting.
            UpdateSelectionButtons();
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Names of 20 characters or fewer pass unchanged; a 25-character name becomes its first 20
    /// characters plus an ellipsis.
    /// </summary>
    private static string Clip(string text) => text.Length <= 20 ? text : text[..20] + "…";

    private bool EnsureLicensed()
    {
        // Allowed use returns true. A trial not yet started is offered a trial. Any other state
        // shows the status message and offers the options window.
        var status = LicensingService.Instance.GetStatus();
        if (status.AllowsUse)
            return true;

        if (status.Kind == LicenseStatusKind.NotStarted)
        {
            var answer = MessageBox.Show(this, "ExcelWorks requires an active trial or licence. Start your 14-day trial now?", "Start ExcelWorks Trial", MessageBoxButtons.YesNo, MessageBoxType.Question, MessageBoxDefaultButton.Default);
            if (answer != DialogResult.Yes)
                return false;
            var result = LicensingService.Instance.StartTrial();
            // Both the start result and a fresh status read must allow use before the action
            // proceeds.
            if (result.Success && LicensingService.Instance.GetStatus().AllowsUse)
                return true;
            MessageBox.Show(this, result.Message, "ExcelWorks Licensing", MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
            return false;
        }

        var open = MessageBox.Show(this, status.Message + "\n\nOpen ExcelWorks licensing options?", "ExcelWorks Licence Required", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
        if (open == DialogResult.Yes)
            ShowOptions();
        // Returns false even when the user opens options, so the user must click the action again
        // after licensing.
        return false;
    }

    private void SetStatus(string text)
    {
        // Everything runs queued on the UI thread, so the manager may call this from any thread.
        Application.Instance.AsyncInvoke(() =>
        {
            _status.Text = text;
            var match = Regex.Match(text, @"row\s+(\d+)\s+of\s+(\d+)", RegexOptions.IgnoreCase);
            // For example, "row 15 of 60" gives 15 * 100 / 60 = 25%, and "row 70 of 60" rounds to
            // 117 and clamps to 100. The total > 0 test prevents division by zero.
            if (match.Success && int.TryParse(match.Groups[1].Value, out int current) && int.TryParse(match.Groups[2].Value, out int total) && total > 0)
            {
                int percent = Math.Clamp((int)Math.Round((current * 100d) / total), 0, 100);
                _panelProgress.Indeterminate = false;
                _panelProgress.Value = percent;
                _progressDialog?.UpdateProgress(text, percent, false);
            }
            else
            {
                // Only "Ready" resets the bar to 0 and makes it determinate; any other text
                // without a row count shows an indeterminate bar.
                _panelProgress.Indeterminate = text != "Ready";
                if (text == "Ready")
                    _panelProgress.Value = 0;
                _progressDialog?.UpdateProgress(text, 0, text != "Ready");
            }
        });
    }

    private async Task RunAsync(Func<Task> action, Button source)
    {
        source.Enabled = false;
        // Each run gets its own dialog; the local copy lets finally close this run's dialog even
        // if the field has moved on.
        var dialog = _progressDialog = new BuildProgressDialog();
        dialog.Show();
        try
        {
            await action();
            SetStatus("Ready");
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows no message box, only the status text.
            _status.Text = "Cancelled";
        }
        catch (Exception ex)
        {
            _status.Text = "Error";
            MessageBox.Show(ex.Message, "ExcelWorks", MessageBoxButtons.OK, MessageBoxType.Error, MessageBoxDefaultButton.Default);
        }
        finally
        {
            dialog.Close();
            // Cleared, unless a later action's dialog took the field, so late queued SetStatus
            // calls skip the closed dialog through the null check.
            if (_progressDialog == dialog)
                _progressDialog = null;
            // The panel bar stops animating but keeps its last value until the next "Ready".
            _panelProgress.Indeterminate = false;
            // Re-enabling the source can switch on a selection button with nothing selected, so
            // UpdateSelectionButtons must run after it.
            source.Enabled = true;
            UpdateSelectionButtons();
        }
    }
}

/// <summary>
/// Non-modal topmost window that opens showing the range-selection prompt and switches its texts as
/// UpdateProgress receives messages.
/// </summary>
internal sealed class BuildProgressDialog : Form
{
    private readonly Label _heading;
    private readonly Label _message;
    private readonly ProgressBar _progress;

    public BuildProgressDialog()
    {
        _heading = new Label { Text = "Select Cell Range In Excel", Font = new Font(SystemFont.Bold, 14) };
        _message = new Label { Text = "In Excel, select the required cells, then press Enter or click OK.", Wrap = WrapMode.Word, VerticalAlignment = VerticalAlignment.Center };
        _progress = new ProgressBar { MinValue = 0, MaxValue = 100, Indeterminate = true };

        Title = "ExcelWorks - Select Cell Range";
        ClientSize = new Size(470, 135);
        Resizable = false;
        ShowInTaskbar = false;
        Topmost = true;
        Content = new StackLayout { Padding = 18, Spacing = 12, Items = { _heading, _message, _progress } };
    }

    public void UpdateProgress(string message, int percent, bool indeterminate)
    {
        // Case-insensitive prefix matching picks the texts. A message starting "Select an
        // insertion point" shows the placement prompt, and any unmatched message appears under
        // "Building Tables".
        if (message.StartsWith("Waiting for an Excel range", StringComparison.OrdinalIgnoreCase))
        {
            Title = "ExcelWorks - Select Cell Range";
            _heading.Text = "Select Cell Range In Excel";
            _message.Text = "In Excel, select the required cells, then press Enter or click OK.";
        }
        else if (message.StartsWith("Select an insertion point", StringComparison.OrdinalIgnoreCase))
        {
            Title = "ExcelWorks - Select Insertion Point";
            _heading.Text = "Select An Insertion Point";
            _message.Text = "Click in Rhino to place the upper-right corner of the table.";
        }
        else
        {
            Title = "ExcelWorks - Building Tables";
            _heading.Text = "Building Tables";
            _message.Text = message;
        }

        _progress.Indeterminate = indeterminate;
        // The value is written only in determinate mode, clamped to 0–100.
        if (!indeterminate)
            _progress.Value = Math.Clamp(percent, 0, 100);
    }
}

/// <summary>
/// One grid row; Link carries the object back to SelectedLinks while the two strings feed the bound
/// columns.
/// </summary>
internal sealed record LinkRow(ExcelLink Link, string FileName, string TabRange);
