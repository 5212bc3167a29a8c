namespace XRechnung.Core.XmlProcessing;

/// <summary>Dominanter Zeilenendenstil einer Datei.</summary>
public enum NewLineStyle
{
    Lf,
    CrLf
}

/// <summary>Syntax einer XRechnung.</summary>
public enum InvoiceSyntax
{
    Ubl,
    Cii
}

/// <summary>Erkanntes Dokumentformat; <see cref="Unknown"/> ist der Vorgabewert.</summary>
public enum DocumentFormat
{
    Unknown = 0,
    UblInvoice,
    UblCreditNote,
    Cii,
    OtherUblDocument
}

/// <summary>Art eines UBL-Rechnungsdokuments.</summary>
public enum UblDocumentKind
{
    Invoice,
    CreditNote
}

/// <summary>Einteilung einer Dokumentreferenz (BG-24).</summary>
public enum DocumentReferenceKind
{
    EmbeddedAttachment,
    ExternalAttachment,
    InvoicedObjectIdentifier,
    TenderOrLotReference,
    ReferenceOnly
}

/// <summary>
/// Statistik einer Einbettung: Länge der Ausgabe (-1, wenn nicht bestimmbar), Anzahl der
/// eingebetteten Anhänge und Zeile der Einfügeposition (0 ohne Zeileninformation).
/// </summary>
public sealed record EmbeddingResult(long OutputLength, int AttachmentCount, int InsertionLine);
