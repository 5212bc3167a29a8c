using XRechnung.Licensing.LicenseModels;

namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Ergebnis der Lizenzdatei-Prüfung, bezogen auf einen Kalendertag. Alle zeitbezogenen Zustände ergeben sich erst
/// aus dem Datum dieses Computers.
/// </summary>
public sealed record LicenseState(
    LicenseStatus Status,
    LicenseData? License,
    string Title,
    string Message,
    int? DaysRemaining)
{
    /// <summary>Zustand ohne importierte Lizenzdatei.</summary>
    public static LicenseState NoLicense { get; } = new(
        LicenseStatus.None,
        null,
        "Keine Lizenz vorhanden",
        "Bitte importieren Sie eine Lizenzdatei. Senden Sie dazu Ihre Installations-ID an den Hersteller.",
        null);

    /// <summary>
    /// Ob die Verarbeitung zulässig ist. <em>Abgelaufen</em>, <em>ungültig/manipuliert</em>, <em>nicht zur
    /// Installation passend</em> und <em>fremder Schlüssel</em> blockieren; <em>Lizenz bald ablaufend</em> warnt nur.
    /// Eine zurückgerollte Systemzeit wird bei zeitlich begrenzten Lizenzen wie Ablauf behandelt.
    /// </summary>
    public bool AllowsProcessing => Status is LicenseStatus.Active or LicenseStatus.Trial or LicenseStatus.ExpiringSoon;
}
