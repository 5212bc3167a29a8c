namespace XRechnung.Licensing.LicenseModels;

/// <summary>
/// Bezeichnungen der Lizenztypen in der Lizenzdatei, Anzeige in der Oberfläche
/// und die Regel, welche Typen ein Ablaufdatum verlangen.
/// </summary>
public static class LicenseTypes
{
    /// <summary>Code der unbefristeten Lizenz in der Lizenzdatei.</summary>
    public const string PerpetualCode = "perpetual";

    /// <summary>Code der zeitlich begrenzten Lizenz in der Lizenzdatei.</summary>
    public const string TimeLimitedCode = "time-limited";

    /// <summary>Code der Testlizenz in der Lizenzdatei.</summary>
    public const string TrialCode = "trial";

    /// <summary>Bezeichnung des Lizenztyps in der Lizenzdatei.</summary>
    public static string ToCode(LicenseType type) => type switch
    {
        LicenseType.Perpetual => PerpetualCode,
        LicenseType.TimeLimited => TimeLimitedCode,
        LicenseType.Trial => TrialCode,
        _ => throw new ArgumentOutOfRangeException(nameof(type))
    };

    /// <summary>Lizenztyp zu einer Bezeichnung aus der Lizenzdatei, sonst <c>null</c>.</summary>
    public static LicenseType? FromCode(string? code) => code switch
    {
        PerpetualCode => LicenseType.Perpetual,
        TimeLimitedCode => LicenseType.TimeLimited,
        TrialCode => LicenseType.Trial,
        _ => null
    };

    /// <summary>Bezeichnung des Lizenztyps in der Oberfläche.</summary>
    public static string DisplayName(LicenseType type) => type switch
    {
        LicenseType.Perpetual => "Unbefristete Lizenz",
        LicenseType.TimeLimited => "Zeitlich begrenzte Lizenz",
        LicenseType.Trial => "Testlizenz",
        _ => type.ToString()
    };

    /// <summary>
    /// Zeitlich begrenzte Lizenzen und Testlizenzen tragen ein Ablaufdatum; bei der
    /// unbefristeten Lizenz kommt es nicht vor.
    /// </summary>
    public static bool RequiresExpiry(LicenseType type) => type != LicenseType.Perpetual;
}
