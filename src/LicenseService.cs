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
