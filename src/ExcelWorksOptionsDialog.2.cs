namespace ExcelWorksForRhino;

public sealed partial class ExcelWorksOptionsDialog
{
    /// <summary>
    /// Shows the licence status and enables the buttons that fit it; while an activation is under
    /// way every licence button stays disabled.
    /// </summary>
    private void RefreshStatus()
    {
        var status = _licensing.GetStatus();
        var hasKey = !string.IsNullOrWhiteSpace(_licensing.LoadState().LicenseKey);
        _status.Text = status.Message;
        _startTrial.Enabled = !_activating && status.Kind == LicenseStatusKind.NotStarted;
        _activate.Enabled = !_activating && status.Kind != LicenseStatusKind.Activated;
        _check.Enabled = !_activating && hasKey;
        _deactivate.Enabled = !_activating && hasKey;
    }
}
