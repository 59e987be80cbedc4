/*
 * Drives the licensing flow end to end. Each test gets a fresh Host and a local licence server on
 * a free port. The Host supplies a temporary settings folder for the licence record and a captured
 * console that stands in for the user. As the assertions show, the server refuses keys with "does
 * not exist" and records each request line. The constructor points the service at that server
 * through environment variables. Tests seed states with WriteState, act through
 * ExcelWorksOptionsDialog buttons or LicensingService.Instance, and read back the status label,
 * the four buttons' enabled flags and the output; the service is a shared singleton and the
 * variables are process-wide, so Host's attribute turning off parallel runs is needed.
 */
using System.Net;
using System.Net.Sockets;
using Eto.Forms;
using LicenceServer;

namespace ExcelWorksForRhino.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the host and its plug-in load before
    /// the server variables below are set.
    /// </summary>
    private readonly Host _host = new();
    private readonly RefusingLicenceServer _server = new(FreePort());
    private static LicensingService Licensing => LicensingService.Instance;

    public LicensingTests()
    {
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_URL", _server.Url);
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_ACCOUNT", "test-account");
    }

    /// <summary>
    /// Only the account variable is cleared here, since each constructor sets the URL again. The
    /// host goes last; its Dispose stops automatic validation and deletes the settings folder.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_ACCOUNT", null);
        _server.Dispose();
        _host.Dispose();
    }

    private string Output => _host.Output.ToString();

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused loopback port. The number is
    /// read, then the port is released for the server to bind.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Host.Find matches a button or label whose text, with line breaks turned into spaces, equals
    /// the given text, and throws unless exactly one matches.
    /// </summary>
    private static Button Button(Container container, string text) => Host.Find<Button>(container, text);

    /// <summary>
    /// The status is the only label inside the window's only group box; Single throws if the layout
    /// holds more than one of either.
    /// </summary>
    private static string Status(Window options) => options.Children.OfType<GroupBox>().Single().Children.OfType<Label>().Single().Text;

    /// <summary>Start trial, Activate, Check and Deactivate, enabled or not.</summary>
    private static bool[] Enabled(Window options)
        => new[] { "Start 14 Day Trial", "Activate Licence", "Check Licence Status", "Deactivate Licence" }
            .Select(text => Button(options, text).Enabled).ToArray();

    /// <summary>
    /// Fills the dialog's only text box and only password box, then clicks Activate. Tests hand
    /// this to Host.Modal so it runs when the activation dialog opens modally.
    /// </summary>
    private static void Activate(Dialog dialog, string email, string key)
    {
        dialog.Children.OfType<TextBox>().Single().Text = email;
        dialog.Children.OfType<PasswordBox>().Single().Text = key;
        Button(dialog, "Activate").PerformClick();
    }

    [Fact]
    public async Task OptionsShowTheStatusWithTheButtonsThatFitIt()
    {
        // With an empty settings folder there is no record, so trial and activation are offered
        // while check and deactivate, which need a saved key, stay off.
        var options = new ExcelWorksOptionsDialog();
        Assert.StartsWith("No trial or licence is active", Status(options));
        Assert.Equal([true, true, false, false], Enabled(options));

        // The same window is read again, so starting a trial must refresh an options window that
        // is already open.
        Licensing.StartTrial();
        Assert.StartsWith("Trial active: 14 days left", Status(options));
        Assert.Equal([false, true, false, false], Enabled(options));

        // Fifteen days ago is past the 14 day trial, so the record reads as ended; a new window is
        // built to read it.
        _host.WriteState($$"""{"TrialStartedUtc":"{{DateTime.UtcNow.AddDays(-15):O}}"}""");
        options = new ExcelWorksOptionsDialog();
        Assert.StartsWith("The 14 day trial ended", Status(options));
        Assert.Equal([false, true, false, false], Enabled(options));

        // A saved key that was never confirmed: the window's own check asks the server, which refuses.
        _host.WriteState("""{"LicenseKey":"KEY-1"}""");
        options = new ExcelWorksOptionsDialog();
        // The refusal replaces the status text asynchronously, so the test polls. The saved key
        // then enables check and deactivate.
        await Host.Until(() => Status(options) == "The licence server refused the saved licence: does not exist");
        Assert.Equal([false, true, true, true], Enabled(options));
    }

    [Fact]
    public async Task ActivatingShowsProgressAndReportsAServerThatDropsTheCall()
    {
        // This listener is started but never accepts, so connections queue in its backlog with no
        // reply and the activation call stays pending.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_URL", $"http://{silent.LocalEndpoint}");
        var options = new ExcelWorksOptionsDialog();
        _host.Modal = dialog => Activate(dialog, "buyer@example.com", "KEY-1");

        Button(options, "Activate Licence").PerformClick();
        // These are read right after the click, before any await, so the window must show its busy
        // text and disable all four buttons synchronously.
        Assert.Equal("Contacting the licence server...", Status(options));
        Assert.Equal([false, false, false, false], Enabled(options));

        // Stopping the listener drops the queued connection, which makes the pending call fail and
        // lets the window restore its buttons.
        silent.Stop();
        await Host.Until(() => Button(options, "Activate Licence").Enabled);
        Assert.Contains("Unable to complete activation. Check your connection and try again.", Output);
        Assert.StartsWith("No trial or licence is active", Status(options));
    }

    [Fact]
    public void TheTrialStartsOncePerComputer()
    {
        var options = new ExcelWorksOptionsDialog();
        Button(options, "Start 14 Day Trial").PerformClick();

        Assert.Contains("[ExcelWorks Licensing] Your 14 day ExcelWorks trial has started.", Output);
        Assert.Equal(LicenseStatusKind.TrialActive, Licensing.GetStatus().Kind);
        // A second start fails even while the first trial is still active.
        var again = Licensing.StartTrial();
        Assert.False(again.Success);
        Assert.Contains("it can be started once only", again.Message);
    }

    [Fact]
    public async Task ActivationChecksItsInputsTheSettingAndTheServersAnswer()
    {
        var options = new ExcelWorksOptionsDialog();
        var activate = Button(options, "Activate Licence");
        // A blank email is rejected before any request, as the empty request log shows.
        _host.Modal = dialog => Activate(dialog, " ", "KEY-1");
        await Host.Click(activate);
        Assert.Contains("Enter the purchaser email and the licence key.", Output);
        Assert.Empty(_server.Requests);

        _host.Modal = dialog => Activate(dialog, "buyer@example.com", "KEY-1");
        // With the account variable cleared, activation stops at configuration, again without
        // reaching the server.
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_ACCOUNT", null);
        await Host.Click(activate);
        Assert.Contains("EXCELWORKS_KEYGEN_ACCOUNT is not set", Output);
        Assert.Empty(_server.Requests);

        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_ACCOUNT", "test-account");
        await Host.Click(activate);
        Assert.Contains("[ExcelWorks Licensing] does not exist", Output);
        // Exactly one validation request reaches the server, with the account name from the
        // environment variable in its path. The refusal leaves no key saved and the status
        // unchanged.
        Assert.Equal("POST /v1/accounts/test-account/licenses/actions/validate-key", Assert.Single(_server.Requests));
        Assert.Null(Licensing.LoadState().LicenseKey);
        Assert.Equal(LicenseStatusKind.NotStarted, Licensing.GetStatus().Kind);
    }

    [Fact]
    public void DeactivatingAsksFirstAndKeepsTheTrialRecord()
    {
        var started = DateTime.UtcNow.AddDays(-20);
        _host.WriteState($$"""{"TrialStartedUtc":"{{started:O}}","LicenseKey":"KEY-1","Refusal":"suspended"}""");
        var options = new ExcelWorksOptionsDialog();
        var deactivate = Button(options, "Deactivate Licence");

        // Each Answer replaces the console input, so the confirmation prompt reads this line; "n"
        // must leave the key in place.
        _host.Answer("n");
        deactivate.PerformClick();
        Assert.Equal("KEY-1", Licensing.LoadState().LicenseKey);

        _host.Answer("y");
        deactivate.PerformClick();
        Assert.Contains("[ExcelWorks Licensing] The ExcelWorks activation was removed from this computer.", Output);
        Assert.Null(Licensing.LoadState().LicenseKey);
        // Removing the activation leaves the trial start untouched, so the record still shows the
        // trial as used.
        Assert.Equal(started, Licensing.LoadState().TrialStartedUtc);
        Assert.False(deactivate.Enabled);
    }

    [Fact]
    public async Task CheckingAsksTheServerOnlyAboutASavedKey()
    {
        var options = new ExcelWorksOptionsDialog();
        // With no saved key the check answers locally and the renewal dialog's check button is
        // off; the empty request log confirms neither reached the server.
        Assert.Equal("No licence key is saved on this computer.", (await Licensing.CheckSavedLicenseAsync(true)).Message);
        using (var renewal = options.CreateRenewalDialog())
            Assert.False(Button(renewal, "Check Licence Status").Enabled);
        Assert.Empty(_server.Requests);

        _host.WriteState("""{"LicenseKey":"KEY-1","Refusal":"suspended"}""");
        // A fresh window is built because the state was written after the first one. The reason
        // reported is the server's, not the stored "suspended".
        Button(new ExcelWorksOptionsDialog(), "Check Licence Status").PerformClick();
        await Host.Until(() => Output.Contains("[ExcelWorks Licensing] The licence server refused the saved licence: does not exist"));
    }

    [Fact]
    public void RenewBuyEulaAndAboutShowWhatTheyOffer()
    {
        var options = new ExcelWorksOptionsDialog();
        string? eula = null;
        // For the EULA viewer, its text is captured. Any other modal dialog, as Renew opens, gets
        // its renewal portal button pressed.
        _host.Modal = dialog =>
        {
            if (dialog is TextViewerDialog)
                eula = dialog.Children.OfType<TextArea>().Single().Text;
            else
                Button(dialog, "Open Renewal Portal").PerformClick();
        };

        Button(options, "Renew Licence").PerformClick();
        // The assertions expect the page not to open in this host, so the message shows the
        // address the user would have been sent to.
        Assert.Contains("Unable to open the page.\n\nhttps://store.vendor.example/account#/subscriptions", Output);
        Button(options, "Buy Additional Licence").PerformClick();
        Assert.Contains("Unable to open the page.\n\nhttps://store.vendor.example/excelworks", Output);
        Button(options, "View EULA").PerformClick();
        Assert.StartsWith("ExcelWorks for Rhino End User Licence Agreement", eula);
        Button(options, "About").PerformClick();
        Assert.Contains($"ExcelWorks for Rhino\nVersion {typeof(ExcelWorksPlugIn).Assembly.GetName().Version}", Output);
    }

    [Fact]
    public async Task ThePanelAsksToStartTheTrialOrOpensTheOptions()
    {
        var panel = _host.OpenPanel();
        var add = Button(panel, "Add New Excel Link");
        // Removing the registration means no Excel is found, so once the trial starts the click
        // fails at the Excel check.
        Excel.RunningObjectTable.Revoke("Excel.Application");

        // Declining the trial prompt must stop the action before Excel is looked for.
        _host.Answer("n");
        await Host.Click(add);
        Assert.Contains("Start your 14-day trial now?", Output);
        Assert.Equal(LicenseStatusKind.NotStarted, Licensing.GetStatus().Kind);
        Assert.DoesNotContain("Excel must be open", Output);

        _host.Answer("y");
        await Host.Click(add);
        Assert.Equal(LicenseStatusKind.TrialActive, Licensing.GetStatus().Kind);
        Assert.Contains("[ExcelWorks] Excel must be open with a cell range selected.", Output);

        // A trial started fifteen days ago has expired, so the add action offers the options
        // window; one "y" is queued for each of the two clicks.
        _host.WriteState($$"""{"TrialStartedUtc":"{{DateTime.UtcNow.AddDays(-15):O}}"}""");
        _host.Answer("y", "y");
        await Host.Click(add);
        // The panel's private options window is read by reflection to show that the second click
        // reuses the open window rather than building another.
        var field = typeof(ExcelWorksPanel).GetField("_optionsDialog", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        var options = Assert.IsType<ExcelWorksOptionsDialog>(field.GetValue(panel));
        Assert.True(options.Visible);
        await Host.Click(add);
        Assert.Same(options, field.GetValue(panel));
        Assert.Contains("The 14 day trial ended", Output);
    }

    [Fact]
    public async Task AutomaticValidationReportsARefusalToAnOpenOptionsWindow()
    {
        var options = new ExcelWorksOptionsDialog();
        _host.WriteState("""{"LicenseKey":"KEY-1"}""");
        // Restarting automatic validation runs a fresh check against the record just written. The
        // window opened before it must pick up the refusal.
        Licensing.StopAutomaticValidation();
        Licensing.StartAutomaticValidation();
        await Host.Until(() => Status(options) == "The licence server refused the saved licence: does not exist");
    }

    [Theory]
    [InlineData("""{"TrialStartedUtc":"2020-01-01T00:00:00Z"}""", LicenseStatusKind.TrialExpired)]
    [InlineData("""{"TrialStartedUtc":"2099-01-01T00:00:00Z"}""", LicenseStatusKind.TrialExpired)]
    [InlineData("""{"LicenseKey":"KEY-1","LastValidatedUtc":"2020-01-01T00:00:00Z"}""", LicenseStatusKind.OfflineGraceExpired)]
    [InlineData("""{"LicenseKey":"KEY-1","LastValidatedUtc":"2099-01-01T00:00:00Z"}""", LicenseStatusKind.OfflineGraceExpired)]
    [InlineData("""{"LicenseKey":"KEY-1","ExpiresUtc":"2020-01-01T00:00:00Z"}""", LicenseStatusKind.LicenseExpired)]
    [InlineData("""{"LicenseKey":"KEY-1","Refusal":"suspended"}""", LicenseStatusKind.Invalid)]
    [InlineData("""{"TrialStartedUtc":""", LicenseStatusKind.TrialExpired)]
    public void BlockedStatesDoNotAllowUse(string state, LicenseStatusKind kind)
    {
        // No server answers, so the background check started at load leaves the record as written.
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_URL", "http://127.0.0.1:1");
        // The rows show two things. A trial start or last validation in the future blocks use just
        // as one too far in the past does, and a truncated record that cannot be parsed counts as
        // an expired trial.
        _host.WriteState(state);
        var status = Licensing.GetStatus();
        Assert.Equal(kind, status.Kind);
        Assert.False(status.AllowsUse);

        // Without the account variable, every state holding a key reports the missing
        // configuration instead of its own reason; trial-only states are not rechecked.
        Environment.SetEnvironmentVariable("EXCELWORKS_KEYGEN_ACCOUNT", null);
        if (state.Contains("LicenseKey"))
            Assert.Equal(LicenseStatusKind.ConfigurationMissing, Licensing.GetStatus().Kind);
    }
}
