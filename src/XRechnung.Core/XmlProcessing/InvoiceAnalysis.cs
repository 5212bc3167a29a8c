namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Ein einzelner Eintrag im BG-24 „Dokumentreferenz". Die Position erlaubt, den
/// angezeigten Verweis genau <em>einem</em> Dokument zuzuordnen.
/// </summary>
public sealed record DocumentReferenceInfo
{
    /// <summary>0-basierter Index unter <em>allen</em> möglichen Dokumentreferenz-Elementen im Dokument.</summary>
    public required int Position { get; init; }
    public string? Id { get; init; }
    /// <summary>
    /// Compared verbatim in Kind, with no trimming (unlike the CII type code in IsCreditNote), so a
    /// padded " 130" does not count as an object identifier. Code 130 is classified as an object
    /// identifier even when a document is embedded. Code 50 is a tender or lot reference only when
    /// the entry has neither an embedded document nor an external URI.
    /// </summary>
    public string? DocumentTypeCode { get; init; }
    public string? Description { get; init; }
    /// <summary>Anzahl der gefundenen Beschreibungen dieses Eintrags.</summary>
    public int DescriptionCount { get; init; }
    /// <summary>
    /// Kind checks this before ExternalUri, so an entry carrying both an embedded document and an
    /// external URI is shown as an embedded attachment. It is also the only input to
    /// InvoiceAnalysis.EmbeddedAttachmentCount, which therefore counts references rather than
    /// documents.
    /// </summary>
    public bool HasEmbeddedDocument { get; init; }
    /// <summary>
    /// Kept apart from HasEmbeddedDocument. EmbeddedAttachmentCount counts flagged entries and not
    /// this number, so an entry with EmbeddedCount 2 still adds only 1 to that total.
    /// </summary>
    public int EmbeddedCount { get; init; }
    public string? MimeCode { get; init; }
    public string? FileName { get; init; }
    /// <summary>Dekodierte Größe in Bytes.</summary>
    public long DecodedSize { get; init; }
    /// <summary><c>true</c> = die dekodierten Daten tragen <c>%PDF-</c>.</summary>
    public bool? HasPdfSignature { get; init; }
    /// <summary>Externer Verweis des Eintrags.</summary>
    public string? ExternalUri { get; init; }
    public int LineNumber { get; init; }

    /// <summary>
    /// Einteilung des Verweises. <c>130</c> = Objektkennung; <c>50</c> ohne eingebettetes
    /// Dokument und ohne externen Verweis = Vergabe-/Losreferenz; sonst eingebetteter Anhang,
    /// externer Verweis oder reine Dokumentreferenz.
    /// </summary>
    public DocumentReferenceKind Kind => DocumentTypeCode switch
    {
        "130" => DocumentReferenceKind.InvoicedObjectIdentifier,
        "50" when !HasEmbeddedDocument && ExternalUri is null => DocumentReferenceKind.TenderOrLotReference,
        _ when HasEmbeddedDocument => DocumentReferenceKind.EmbeddedAttachment,
        _ when ExternalUri is not null => DocumentReferenceKind.ExternalAttachment,
        _ => DocumentReferenceKind.ReferenceOnly,
    };

    /// <summary>Kurze deutsche Anzeige, z. B. in der Dropdown-Liste und im Ergebnistext.</summary>
    public string KindDisplayName => Kind switch
    {
        DocumentReferenceKind.EmbeddedAttachment => "Eingebettetes Dokument",
        DocumentReferenceKind.ExternalAttachment => "Externer Verweis",
        DocumentReferenceKind.InvoicedObjectIdentifier => "Objektkennung",
        DocumentReferenceKind.TenderOrLotReference => "Vergabe-/Losreferenz",
        _ => "Dokumentreferenz",
    };
}

/// <summary>
/// Ergebnis der lokalen Voranalyse einer Datei.
/// </summary>
public sealed class InvoiceAnalysis
{
    /// <summary>Vollständiger Datei-Pfad.</summary>
    public required string FilePath { get; init; }

    /// <summary>Dateiname ohne Pfad.</summary>
    public string FileName => Path.GetFileName(FilePath);

    public required long FileSize { get; init; }

    /// <summary>SHA-256 der Datei.</summary>
    public required string Sha256 { get; init; }

    public required DateTime LastWriteTimeUtc { get; init; }

    /// <summary>Erkanntes Format.</summary>
    public required DocumentFormat Format { get; init; }

    /// <summary>Wurzelelement-Namensraum, z. B. für Anzeige/Validierung.</summary>
    public string? RootNamespace { get; init; }

    /// <summary>Lokaler Name des Wurzelelements.</summary>
    public string? RootLocalName { get; init; }

    /// <summary>Ist die Datei wohlgeformtes XML?</summary>
    public required bool IsWellFormed { get; init; }

    /// <summary>
    /// Ermittelte Textform der Datei. <c>null</c> = nicht bestimmbar;
    /// ohne sie ist Einbetten nicht zulässig (<see cref="CanEmbed"/>).
    /// </summary>
    public XmlTextFormat? TextFormat { get; init; }

    /// <summary>Erkannte Spezifikation der Rechnung.</summary>
    public required SpecificationInfo Specification { get; init; }

    /// <summary>Strukturierte Hinweise zur Datei.</summary>
    public required IReadOnlyList<XRechnung.Core.Common.Issue> Issues { get; init; }

    /// <summary>Kopfdaten der Rechnung zur Anzeige.</summary>
    public InvoiceHeader Header { get; init; } = new InvoiceHeader();

    /// <summary>
    /// <c>BG-24</c> — jede einzelne Dokumentreferenz in der Datei, in Dokumentreihenfolge.
    /// </summary>
    public IReadOnlyList<DocumentReferenceInfo> DocumentReferences { get; init; } = Array.Empty<DocumentReferenceInfo>();

    /// <summary>
    /// UBL-Dokumentart bei einer UBL-Rechnung bzw. -Gutschrift; <c>null</c> bei jedem
    /// anderen Format.
    /// </summary>
    public UblDocumentKind? Kind => Format switch
    {
        DocumentFormat.UblInvoice => UblDocumentKind.Invoice,
        DocumentFormat.UblCreditNote => UblDocumentKind.CreditNote,
        _ => null,
    };

    /// <summary>
    /// Syntax der Rechnung (UBL oder CII); <c>null</c> bei jedem anderen Format.
    /// </summary>
    public InvoiceSyntax? Syntax => Format switch
    {
        DocumentFormat.UblInvoice or DocumentFormat.UblCreditNote => InvoiceSyntax.Ubl,
        DocumentFormat.Cii => InvoiceSyntax.Cii,
        _ => null,
    };

    /// <summary>
    /// Ob es sich um eine Gutschrift handelt: ein UBL <c>CreditNote</c>-Dokument bzw. ein
    /// CII-Dokument mit dem Typcode <c>381</c> (Credit note) oder <c>261</c>
    /// (Self-billed Credit note).
    /// </summary>
    public bool IsCreditNote =>
        Format == DocumentFormat.UblCreditNote
        || (Format == DocumentFormat.Cii && Header.TypeCode?.Trim() is "381" or "261");

    /// <summary>Ob mindestens ein Hinweis den Schweregrad Fehler hat.</summary>
    public bool HasErrors => Issues.Any(i => i.Severity == XRechnung.Core.Common.IssueSeverity.Error);

    /// <summary>
    /// Ob die Einbettung durchgeführt werden darf: wohlgeformt, bekannte Syntax,
    /// keine Fehler und bestimmte Textform.
    /// </summary>
    public bool CanEmbed =>
        IsWellFormed && Syntax.HasValue && !HasErrors && TextFormat is not null;

    /// <summary>Anzahl der Dokumentreferenzen, die bereits ein eingebettetes Dokument tragen.</summary>
    public int EmbeddedAttachmentCount => DocumentReferences.Count(r => r.HasEmbeddedDocument);

    /// <summary>Kurze deutsche Anzeige des erkannten Formats.</summary>
    public string FormatDisplayName => Format switch
    {
        DocumentFormat.UblInvoice => "UBL 2.1 Invoice (Rechnung)",
        DocumentFormat.UblCreditNote => "UBL 2.1 CreditNote (Gutschrift)",
        DocumentFormat.Cii => IsCreditNote ? "UN/CEFACT CII D16B (Gutschrift)" : "UN/CEFACT CII D16B (Rechnung)",
        DocumentFormat.OtherUblDocument => $"UBL-Dokument „{RootLocalName}“ (keine Rechnung)",
        _ => "Unbekanntes Format",
    };

}
