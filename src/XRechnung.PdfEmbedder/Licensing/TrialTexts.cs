namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>
/// Wortlaute des Hinweises zur Testversion.
/// </summary>
public static class TrialTexts
{
    /// <summary>Überschrift des Erstauslieferungshinweises.</summary>
    public const string FirstInstallTitle = "Startet als Testversion";

    /// <summary>Wortlaut des Erstauslieferungshinweises.</summary>
    public static string FirstInstallText =>
        $"Ohne Lizenz können Sie sofort {TrialService.CreationLimit} neue XRechnungen erstellen; die eingebetteten PDF-Dateien erhalten dabei " +
        "ein Wasserzeichen „TESTVERSION“. Zum Freischalten senden Sie dem Hersteller Ihre Installations-ID " +
        "(Lizenzverwaltung → Kopieren) und importieren die erhaltene Lizenzdatei – unter „Lizenzverwaltung → " +
        "Lizenzdatei auswählen …“ oder indem Sie sie in das Programmfenster ziehen.";
}
