/*
 * Shows a resizable, non-modal licensing window. Its licence buttons each call one
 * LicensingService action, report the result in a message box and then refresh the status label.
 * Activation gathers an email and key through a modal prompt. Renewal opens a separate
 * instructions dialog with its own status check. While the window is open it listens to the
 * service's LicenseChanged event, and it drops that handler on close. A _closed flag stops awaited
 * work and queued updates from touching the window after it closes. Web pages open through the
 * shell, and the EULA is read from a file beside the assembly.
 */
using Eto.Drawing;
using Eto.Forms;
using System.Diagnostics;
using System.Reflection;

namespace ExcelWorksForRhino;

public sealed partial class ExcelWorksOptionsDialog : Form
{
    /// <summary>
    /// Every licence action goes through this service. The public constructor passes the shared
    /// instance, and the internal one accepts any instance.
    /// </summary>
    private readonly LicensingService _licensing;
    /// <summary>
    /// Word wrapping keeps long status messages inside the group box as the window narrows.
    /// </summary>
    private readonly Label _status = new()
    {
        Wrap = WrapMode.Word
    };
    private readonly Button _startTrial = new()
    {
        Text = "Start 14 Day Trial"
    };
    private readonly Button _activate = new()
    {
        Text = "Activate Licence"
    };
    private readonly Button _deactivate = new()
    {
        Text = "Deactivate Licence"
    };
    private readonly Button _check = new()
    {
        Text = "Check Licence Status"
    };
    /// <summary>
    /// Set when the window closes. Async handlers and queued refreshes test it after waiting, so
    /// they never show message boxes or update controls on a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True only while an activation request is in flight. The finally block in ActivateAsync
    /// clears it on success, failure or exception.
    /// </summary>
    private bool _activating;

    public ExcelWorksOptionsDialog() : this(LicensingService.Instance) {}

    /// <summary>
    /// Keeps a single window alive. The owner is set and Show is called only while the window is
    /// hidden. A minimized window is restored, and every call brings it to the front.
    /// </summary>
    internal void ShowOwned(Window? owner)
    {
        if (!Visible)
        {
            Owner = owner;
            Show();
        }
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        BringToFront();
    }

    internal ExcelWorksOptionsDialog(LicensingService licensing)
    {
        _licensing = licensing;
        Title = "ExcelWorks Options";
        ClientSize = new Size(540, 620);
        MinimumSize = new Size(320, 240);
        Resizable = true;

        var buy = new Button { Text = "Buy Additional Licence" };
        var renew = new Button { Text = "Renew Licence" };
        var eula = new Button { Text = "View EULA" };
        var about = new Button { Text = "About" };

        _startTrial.Click += (_, _) => StartTrial();
        buy.Click += (_, _) => OpenPurchasePage();
        _activate.Click += async (_, _) => await ActivateAsync();
        _deactivate.Click += (_, _) => Deactivate();
        _check.Click += async (_, _) => await CheckStatusAsync();
        renew.Click += (_, _) => ShowRenewal();
        eula.Click += (_, _) => ViewEula();
        about.Click += (_, _) => ShowAbout();
        // The subscription made here is removed in the Closed handler below, so a closed window
        // stops receiving licence changes.
        _licensing.LicenseChanged += OnLicenseChanged;
        Closed += (_, _) =>
        {
            // The flag is set before unsubscribing, so a refresh already queued through
            // AsyncInvoke still sees it and is skipped.
            _closed = true;
            _licensing.LicenseChanged -= OnLicenseChanged;
        };

        var buttons = new StackLayout
        {
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                (Control)_startTrial,
                (Control)_activate,
                (Control)renew,
                (Control)_check,
                (Control)buy,
                (Control)_deactivate,
                (Control)eula,
                (Control)about
            }
        };
        // A zero minimum width leaves the widths to the stretch alignment, while a 34-pixel
        // minimum height keeps every button the same height.
        foreach (var button in new[] { _startTrial, _activate, renew, _check, buy, _deactivate, eula, about })
            button.MinimumSize = new Size(0, 34);
        var scroll = new LicensingScrollable();
        scroll.Content = new StackLayout
        {
            Padding = 18,
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label
                {
                    Text = "ExcelWorks Licensing",
                    Font = new Font(SystemFont.Bold, 15)
                },
                new GroupBox
                {
                    Text = "Licence status",
                    Content = new StackLayout
                    {
                        Padding = 10,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        Items = { _status }
                    }
                },
                buttons,
                new Label
                {
                    Text = "Renew an existing licence to keep its key and activations. Buy an additional licence only when you need a separate key.",
                    Wrap = WrapMode.Word
                },
                new Label
                {
                    Text = "Support: support@vendor.example",
                    TextColor = Colors.Gray,
                    Wrap = WrapMode.Word
                }
            }
        };
        Content = scroll;
        // RefreshStatus fills the label from the current state at once. The saved-licence check is
        // started with checkWhenCurrent false and is not awaited, so its outcome reaches this
        // window only through LicenseChanged.
        RefreshStatus();
        _licensing.CheckSavedLicenseAsync(false);
    }

    /// <summary>
    /// The refresh is posted to the UI thread with AsyncInvoke, whichever thread raises the event.
    /// _closed is tested both before posting and when the posted action runs, because the window
    /// can close in between.
    /// </summary>
    private void OnLicenseChanged(object? sender, EventArgs e)
    {
        if (!_closed)
            Application.Instance.AsyncInvoke(() =>
    { if (!_closed) RefreshStatus(); });
    }

    private async Task CheckStatusAsync()
    {
        // Passes checkWhenCurrent true, unlike the constructor. Success shows an Information box
        // and failure a Warning. If the window closed while waiting, the method returns before
        // refreshing or showing anything.
        var result = await _licensing.CheckSavedLicenseAsync(checkWhenCurrent: true);
        if (_closed)
            return;
        RefreshStatus();
        MessageBox.Show(this, result.Message, "ExcelWorks Licensing",
            MessageBoxButtons.OK, result.Success ? MessageBoxType.Information : MessageBoxType.Warning);
    }

    private void ShowRenewal()
    {
        // The using declaration disposes the dialog once ShowModal returns.
        using var dialog = CreateRenewalDialog();
        dialog.ShowModal(this);
    }

    /// <summary>
    /// Builds the renewal dialog without showing it. The caller owns it and must dispose it, as
    /// ShowRenewal does.
    /// </summary>
    internal Dialog CreateRenewalDialog()
    {
        var dialog = new Dialog
        {
            Title = "Renew ExcelWorks Licence",
            ClientSize = new Size(480, 420),
            MinimumSize = new Size(320, 240),
            Resizable = true
        };
        // This local flag is captured by the check handler, so a reply that arrives after the
        // dialog has closed shows nothing.
        var closed = false;
        dialog.Closed += (_, _) => closed = true;
        var openPortal = new Button { Text = "Open Renewal Portal" };
        openPortal.MinimumSize = new Size(0, 34);
        var check = new Button { Text = "Check Licence Status" };
        check.MinimumSize = new Size(0, 34);
        var close = new Button { Text = "Close" };
        close.MinimumSize = new Size(0, 34);

        openPortal.Click += (_, _) => OpenUrl("https://store.vendor.example/account#/subscriptions");
        // The check button starts disabled when no licence key is saved. The state is read once,
        // when the dialog is built.
        check.Enabled = !string.IsNullOrWhiteSpace(_licensing.LoadState().LicenseKey);
        check.Click += async (_, _) =>
        {
            // Disabling the button for the duration of the request stops a second click from
            // starting an overlapping check. If the dialog closed meanwhile, the handler returns
            // without re-enabling it.
            check.Enabled = false;
            var result = await _licensing.CheckSavedLicenseAsync(checkWhenCurrent: true);
            if (closed)
                return;
            MessageBox.Show(dialog, result.Message, "ExcelWorks Licensing",
                MessageBoxButtons.OK, result.Success ? MessageBoxType.Information : MessageBoxType.Warning);
            check.Enabled = true;
        };
        close.Click += (_, _) => dialog.Close();
        // Making Close the abort button lets Escape close the dialog too.
        dialog.AbortButton = close;

        var scroll = new LicensingScrollable();
        scroll.Content = new StackLayout
        {
            Padding = 16,
            Spacing = 12,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label
                {
                    Text = "1. Open the FastSpring renewal portal and enter the email used for your purchase. FastSpring emails you a secure sign-in link. Check your inbox and spam folder.\n\n2. Sign in and select your existing ExcelWorks subscription. Choose Pay Now when available, check the displayed price and term, then deliberately pay for one more year. Leave payment-detail saving disabled to retain manual payment.\n\n3. Return here and select Check Licence Status. Your existing key and activations are retained; you do not need to enter the key again.\n\nIf Pay Now is unavailable, contact support@vendor.example with your order reference. Do not buy an additional licence to renew: that creates a separate purchase. New licence keys are emailed manually by Northwind Software.",
                    Wrap = WrapMode.Word
                },
                openPortal,
                check,
                close
            }
        };
        dialog.Content = scroll;
        return dialog;
    }

    /// <summary>
    /// The trial starts synchronously. The message box type follows the result, and the label is
    /// refreshed after the box is dismissed.
    /// </summary>
    private void StartTrial()
    {
        var result = _licensing.StartTrial();
        MessageBox.Show(this, result.Message, "ExcelWorks Licensing", MessageBoxButtons.OK,
            result.Success ? MessageBoxType.Information : MessageBoxType.Warning);
        RefreshStatus();
    }

    private async Task ActivateAsync()
    {
        // Only an Ok result continues, so Cancel or Escape returns with nothing changed. The
        // prompt stays undisposed until the method ends, which keeps Email and LicenseKey readable
        // during the await.
        using var dialog = new ActivationDialog();
        if (dialog.ShowModal(this) != DialogResult.Ok)
            return;
        // The flag is raised before RefreshStatus runs. The progress text is assigned afterwards,
        // so the refresh cannot overwrite it.
        _activating = true;
        RefreshStatus();
        _status.Text = "Contacting the licence server...";
        try
        {
            // A success result shows an Information box and a failure shows an Error box. An
            // exception instead gives a generic Warning without the exception's details.
            var result = await _licensing.ActivateAsync(dialog.Email, dialog.LicenseKey);
            if (!_closed)
                MessageBox.Show(this, result.Message, "ExcelWorks Licensing", MessageBoxButtons.OK,
                    result.Success ? MessageBoxType.Information : MessageBoxType.Error);
        }
        catch (Exception)
        {
            if (!_closed)
                MessageBox.Show(this, "Unable to complete activation. Check your connection and try again.",
                    "ExcelWorks Licensing", MessageBoxButtons.OK, MessageBoxType.Warning);
        }
        finally
        {
            // The finally block runs on every path, so the flag always drops, and the label is
            // refreshed unless the window has closed.
            _activating = false;
            if (!_closed)
                RefreshStatus();
        }
    }

    private void Deactivate()
    {
        // Only an explicit Yes proceeds. The result message from the local deactivation is then
        // shown with default buttons, and the status is refreshed.
        if (MessageBox.Show(this, "Remove the ExcelWorks activation stored on this computer?",
            "Deactivate Licence", MessageBoxButtons.YesNo, MessageBoxType.Question) != DialogResult.Yes)
            return;
        var result = _licensing.DeactivateLocal();
        MessageBox.Show(this, result.Message, "ExcelWorks Licensing");
        RefreshStatus();
    }

    private static void OpenPurchasePage() => OpenUrl("https://store.vendor.example/excelworks");

    private static void OpenUrl(string url)
    {
        try
        {
            // With UseShellExecute set to true, the operating system opens the URL with its
            // default handler rather than trying to start it as a program. On failure, the URL is
            // included in the message so the user can open it by hand.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("Unable to open the page.\n\n" + url + "\n\n" + ex.Message,
                MessageBoxType.Information);
        }
    }

    private void ViewEula()
    {
        // Looks for resources/EULA.txt next to the executing assembly. When the file is missing,
        // fallback text is shown in the same viewer instead.
        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var path = Path.Combine(dir!, "resources", "EULA.txt");
        var text = File.Exists(path) ? File.ReadAllText(path)
            : "The ExcelWorks EULA has not been bundled in this development build.";
        new TextViewerDialog("ExcelWorks End User Licence Agreement", text).ShowModal(this);
    }

    private void ShowAbout()
    {
        // The version comes from the plug-in's assembly metadata. A null version leaves nothing
        // after the word "Version".
        var version = typeof(ExcelWorksPlugIn).Assembly.GetName().Version;
        MessageBox.Show(this,
            $"ExcelWorks for Rhino\nVersion {version}\n\nNorthwind Software\nsupport@vendor.example\nhttps://vendor.example/software",
            "About ExcelWorks", MessageBoxButtons.OK, MessageBoxType.Information);
    }
}

/// <summary>
/// A modal prompt that only collects the two values. The request is sent by ActivateAsync after
/// this closes with Ok.
/// </summary>
internal sealed class ActivationDialog : Dialog<DialogResult>
{
    private readonly TextBox _email = new();
    /// <summary>
    /// PasswordBox masks the key as it is typed.
    /// </summary>
    private readonly PasswordBox _key = new();

    public string Email => _email.Text;
    public string LicenseKey => _key.Text;

    public ActivationDialog()
    {
        Title = "Activate ExcelWorks";
        ClientSize = new Size(520, 300);
        MinimumSize = new Size(320, 240);
        Resizable = true;
        var okButton = new Button { Text = "Activate" };
        var cancelButton = new Button { Text = "Cancel" };
        okButton.MinimumSize = new Size(0, 34);
        cancelButton.MinimumSize = new Size(0, 34);
        okButton.Click += (_, _) => Close(DialogResult.Ok);
        cancelButton.Click += (_, _) => Close(DialogResult.Cancel);
        // Enter triggers Activate, which closes the prompt with Ok. Escape triggers Cancel.
        DefaultButton = okButton;
        AbortButton = cancelButton;
        var scroll = new LicensingScrollable();
        scroll.Content = new StackLayout
        {
            Padding = 16,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new Label
                {
                    Text = "Purchaser email"
                },
                _email,
                new Label
                {
                    Text = "Licence key"
                },
                _key,
                okButton,
                cancelButton
            }
        };
        Content = scroll;
    }
}
