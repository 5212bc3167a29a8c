namespace XRechnung.PdfEmbedder.History;

/// <summary>
/// Ein Protokolleintrag zu einer Erstellung.
/// </summary>
public sealed class HistoryEntry
{
    /// <summary>Eindeutige Kennung des Eintrags.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Zeitpunkt der Erstellung.</summary>
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>Benutzer.</summary>
    public string User { get; set; } = string.Empty;

    /// <summary>Rechner.</summary>
    public string Machine { get; set; } = string.Empty;

    /// <summary>Verzeichnis der Quelldatei.</summary>
    public string? SourceDirectory { get; set; }

    /// <summary>Name der Quelldatei.</summary>
    public string SourceFileName { get; set; } = string.Empty;

    /// <summary>SHA-256 der Quelldatei.</summary>
    public string? SourceSha256 { get; set; }

    /// <summary>Programmversion.</summary>
    public string AppVersion { get; set; } = string.Empty;

    /// <summary>Rechnungsnummer.</summary>
    public string? InvoiceNumber { get; set; }

    /// <summary>Dokumentformat.</summary>
    public string? DocumentFormat { get; set; }

    /// <summary>Gesamtgröße der PDF-Dateien in Bytes.</summary>
    public long TotalPdfBytes { get; set; }

    /// <summary>Name der Ausgabedatei.</summary>
    public string? OutputFileName { get; set; }

    /// <summary>Verzeichnis der Ausgabedatei.</summary>
    public string? OutputDirectory { get; set; }

    /// <summary>Größe der Ausgabedatei in Bytes.</summary>
    public long? OutputSize { get; set; }

    /// <summary>SHA-256 der Ausgabedatei.</summary>
    public string? OutputSha256 { get; set; }

    /// <summary>Ergebnis der Erstellung.</summary>
    public HistoryResult Result { get; set; }

    /// <summary>Zusammenfassung der Prüfung.</summary>
    public string? ValidationSummary { get; set; }

    /// <summary>Status der XML-Prüfung.</summary>
    public string? XmlStatus { get; set; }

    /// <summary>Status der Schemaprüfung.</summary>
    public string? SchemaStatus { get; set; }

    /// <summary>Ob die Erstellung mit der Testversion erfolgte.</summary>
    public bool TrialVersion { get; set; }

    /// <summary>Status des Löschens der Quelldateien.</summary>
    public DeletionStatus Deletion { get; set; }

    /// <summary>Einzelheiten zum Löschen.</summary>
    public string? DeletionDetails { get; set; }

    /// <summary>Dauer der Erstellung in Sekunden.</summary>
    public double DurationSeconds { get; set; }

    /// <summary>Vollständiger Pfad der Ausgabedatei, sofern Name und Verzeichnis bekannt sind.</summary>
    public string? OutputPath => (OutputFileName != null && OutputDirectory != null)
        ? Path.Combine(OutputDirectory, OutputFileName)
        : null;

    /// <summary>Erfasste Anhänge.</summary>
    public List<HistoryAttachment> Attachments { get; set; } = new();

    /// <summary>Fehlermeldungen.</summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>Warnungen.</summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>Anzeigename eines Ergebnisses.</summary>
    public static string ResultDisplayName(HistoryResult result) => result switch
    {
        HistoryResult.Success => "Erfolgreich",
        HistoryResult.SuccessWithWarnings => "Erfolgreich mit Warnungen",
        HistoryResult.Failed => "Fehlgeschlagen",
        HistoryResult.Cancelled => "Abgebrochen",
        _ => result.ToString()
    };

    /// <summary>Anzeigename eines Löschstatus.</summary>
    public static string DeletionDisplayName(DeletionStatus status) => status switch
    {
        DeletionStatus.NotEnabled => "Nicht aktiviert",
        DeletionStatus.Deleted => "In den Papierkorb verschoben",
        DeletionStatus.PartiallyDeleted => "Teilweise gelöscht",
        DeletionStatus.Failed => "Löschen fehlgeschlagen",
        DeletionStatus.Skipped => "Nicht gelöscht (Bedingungen nicht erfüllt)",
        DeletionStatus.DeclinedByUser => "Nicht gelöscht (abgelehnt)",
        _ => status.ToString()
    };
}

/// <summary>Ein im Protokolleintrag erfasster Anhang.</summary>
public sealed class HistoryAttachment
{
    /// <summary>Dateiname des Anhangs.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>Name der eingebetteten Datei.</summary>
    public string? EmbeddedFileName { get; set; }

    /// <summary>Größe in Bytes.</summary>
    public long Size { get; set; }

    /// <summary>SHA-256 des Anhangs.</summary>
    public string? Sha256 { get; set; }
}
