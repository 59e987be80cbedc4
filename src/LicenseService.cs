using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ExcelWorksForRhino;

/// <summary>
/// Licence states the add-in can report, from no trial begun to an expired licence or missing
/// configuration.
/// </summary>
public enum LicenseStatusKind
{
    NotStarted,
    TrialActive,
    TrialExpired,
    Activated,
    OfflineGraceExpired,
    Invalid,
    ConfigurationMissing,
    LicenseExpired
}

/// <summary>
/// Links shown to users for buying, renewing and getting support.
/// </summary>
public static class ExcelWorksLinks
{
    public const string PurchaseLicenceUrl = "https://store.vendor.example/excelworks";
    public const string RenewLicenceUrl = "https://store.vendor.example/account#/subscriptions";
    public const string WebsiteUrl = "https://www.vendor.example/software";
    public const string SupportEmail = "info@vendor.example";
}

/// <summary>
/// The licence status now; AllowsUse is true for an active trial or an activated licence only.
/// </summary>
public sealed record LicenseStatus(LicenseStatusKind Kind, string Message)
{
    public bool AllowsUse => Kind is LicenseStatusKind.TrialActive or LicenseStatusKind.Activated;
}

public sealed record LicenseResult(bool Success, string Message);

/// <summary>
/// What is saved on this computer, as one JSON file under ExcelWorksStorage.RootFolder.
/// </summary>
public sealed class LicenseState
{
    public DateTime? TrialStartedUtc { get; set; }
    public string? Email { get; set; }
    public string? LicenseKey { get; set; }
    public string? LicenseId { get; set; }
    public string? MachineId { get; set; }
    public DateTime? LastValidatedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    /// <summary>The licence server's reason when it last refused the saved key.</summary>
    public string? Refusal { get; set; }
}

/// <summary>
/// The 14-day trial (local, once per computer) and licence activation and checks through the
/// licence server named by EXCELWORKS_KEYGEN_URL and EXCELWORKS_KEYGEN_ACCOUNT.
/// </summary>
public sealed class LicensingService
{
    private const int TrialDays = 14;
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(12);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private const string ConfigurationMissingMessage =
        "ExcelWorks licensing is not configured: EXCELWORKS_KEYGEN_ACCOUNT is not set.";
    private readonly object _lock = new();
    private Timer? _validationTimer;

    public static LicensingService Instance { get; } = new();

    /// <summary>Raised after the saved state changes; may arrive on any thread.</summary>
    public event EventHandler? LicenseChanged;

    private static string StatePath => Path.Combine(ExcelWorksStorage.RootFolder, "licence.json");

    internal bool AutomaticValidationRunning => _validationTimer is not null;

    public LicenseStatus GetStatus()
    {
        var state = LoadState();
        var now = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(state.LicenseKey))
        {
            if (CreateClient() is null)
                return new(LicenseStatusKind.ConfigurationMissing, ConfigurationMissingMessage);
            if (state.ExpiresUtc < now)
                return new(LicenseStatusKind.LicenseExpired,
                    $"The ExcelWorks licence expired on {state.ExpiresUtc:d}. Renew it to keep using ExcelWorks.");
            if (state.Refusal is not null)
                return new(LicenseStatusKind.Invalid, "The licence server refused the saved licence: " + state.Refusal);
            if (!ConfirmedWithin(state, OfflineGrace))
                return new(LicenseStatusKind.OfflineGraceExpired,
                    $"The licence has not been confirmed with the licence server for over {OfflineGrace.Days} days. Connect to the internet and check the licence status.");
            return new(LicenseStatusKind.Activated, $"Activated for {state.Email}.");
        }
        if (state.TrialStartedUtc is not { } started)
            return new(LicenseStatusKind.NotStarted, "No trial or licence is active. Start the 14 day trial or activate a licence.");
        var ends = started.AddDays(TrialDays);
        // A start date in the future is not honoured, so turning the clock back ends the trial.
        return started <= now && ends > now
            ? new(LicenseStatusKind.TrialActive, $"Trial active: {Math.Ceiling((ends - now).TotalDays)} days left (ends {ends:d}).")
            : new(LicenseStatusKind.TrialExpired, $"The 14 day trial ended on {ends:d}. Activate a licence to keep using ExcelWorks.");
    }

    public LicenseResult StartTrial()
    {
        DateTime started;
        lock (_lock)
        {
            var state = LoadState();
            if (state.TrialStartedUtc is not null)
                return new(false, "The 14 day trial has already been started on this computer; it can be started once only.");
            state.TrialStartedUtc = started = DateTime.UtcNow;
            Save(state);
        }
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return new(true, $"Your 14 day ExcelWorks trial has started. It ends on {started.AddDays(TrialDays):d}.");
    }

    /// <summary>
    /// Validates the key for this computer and, when the licence has no machine here yet,
    /// activates this computer. Network failures are thrown.
    /// </summary>
    public async Task<LicenseResult> ActivateAsync(string email, string key)
    {
        email = email?.Trim() ?? "";
        key = key?.Trim() ?? "";
        if (email.Length == 0 || key.Length == 0)
            return new(false, "Enter the purchaser email and the licence key.");
        if (CreateClient() is not { } client)
            return new(false, ConfigurationMissingMessage);

        var fingerprint = MachineFingerprint();
        var validation = await client.ValidateKeyAsync(key, fingerprint);
        string? machineId = null;
        if (!validation.Success)
        {
            // A licence that exists but has no machine for this fingerprint is activated here.
            if (validation.LicenseId is null)
                return new(false, validation.Message);
            var activation = await client.ActivateMachineAsync(key, validation.LicenseId, fingerprint);
            if (!activation.Success)
                return new(false, activation.Message);
            machineId = activation.MachineId;
        }

        lock (_lock)
        {
            var state = LoadState();
            state.Email = email;
            state.LicenseKey = key;
            state.LicenseId = validation.LicenseId;
            state.MachineId = machineId;
            state.LastValidatedUtc = DateTime.UtcNow;
            state.ExpiresUtc = validation.Expiry;
            state.Refusal = null;
            Save(state);
        }
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return new(true, "ExcelWorks is activated on this computer. " + GetStatus().Message);
    }

    /// <summary>Removes the stored activation; the trial record stays.</summary>
    public LicenseResult DeactivateLocal()
    {
        lock (_lock)
        {
            var state = LoadState();
            if (string.IsNullOrWhiteSpace(state.LicenseKey))
                return new(false, "No licence activation is stored on this computer.");
            Save(new LicenseState { TrialStartedUtc = state.TrialStartedUtc });
        }
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return new(true, "The ExcelWorks activation was removed from this computer.");
    }

    /// <summary>
    /// Asks the licence server about the saved key; unless checkWhenCurrent, a key confirmed within
    /// the check interval is not asked about again.
    /// </summary>
    public async Task<LicenseResult> CheckSavedLicenseAsync(bool checkWhenCurrent)
    {
        var state = LoadState();
        if (string.IsNullOrWhiteSpace(state.LicenseKey))
            return new(false, "No licence key is saved on this computer.");
        if (!checkWhenCurrent && state.Refusal is null && ConfirmedWithin(state, CheckInterval))
            return new(true, GetStatus().Message);
        if (CreateClient() is not { } client)
            return new(false, ConfigurationMissingMessage);

        KeygenValidationResult result;
        try
        {
            result = await client.ValidateKeyAsync(state.LicenseKey, MachineFingerprint());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new(false, "Unable to reach the licence server. " + GetStatus().Message);
        }

        lock (_lock)
        {
            state = LoadState();
            if (state.LicenseKey is null)
                return new(false, "No licence key is saved on this computer.");
            if (result.Success)
                state.LastValidatedUtc = DateTime.UtcNow;
            state.Refusal = result.Success ? null : result.Message;
            state.ExpiresUtc = result.Expiry ?? state.ExpiresUtc;
            Save(state);
        }
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return new(result.Success, GetStatus().Message);
    }

    public LicenseState LoadState()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StatePath)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            // A damaged record counts as a used trial, so deleting its contents starts no new one.
            return new LicenseState { TrialStartedUtc = DateTime.MinValue };
        }
    }

    /// <summary>Checks the saved key now and then every check interval until stopped.</summary>
    public void StartAutomaticValidation()
    {
        lock (_lock)
            _validationTimer ??= new Timer(_ => _ = CheckSavedLicenseAsync(false), null, TimeSpan.Zero, CheckInterval);
    }

    public void StopAutomaticValidation()
    {
        lock (_lock)
        {
            _validationTimer?.Dispose();
            _validationTimer = null;
        }
    }

    private static void Save(LicenseState state)
    {
        // Written beside the record and then moved over it, so a reader never sees half a record.
        Directory.CreateDirectory(ExcelWorksStorage.RootFolder);
        var temporary = StatePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state));
        File.Move(temporary, StatePath, true);
    }

    /// <summary>
    /// Whether the server confirmed the key within the span; a confirmation dated in the future
    /// does not count.
    /// </summary>
    private static bool ConfirmedWithin(LicenseState state, TimeSpan span)
        => state.LastValidatedUtc is { } confirmed && confirmed <= DateTime.UtcNow && confirmed > DateTime.UtcNow - span;

    private static KeygenClient? CreateClient()
    {
        var account = Environment.GetEnvironmentVariable("EXCELWORKS_KEYGEN_ACCOUNT");
        var url = Environment.GetEnvironmentVariable("EXCELWORKS_KEYGEN_URL");
        return string.IsNullOrWhiteSpace(account)
            ? null
            : new KeygenClient(Http, string.IsNullOrWhiteSpace(url) ? "https://api.keygen.sh" : url, account);
    }

    private static string MachineFingerprint()
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ExcelWorks:" + Environment.MachineName)));
}
