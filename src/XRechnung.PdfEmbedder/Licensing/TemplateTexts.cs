/*
 * Holds the fixed German title and message shown when the neutral template is started. The
 * template carries no vendor key, so no licence can be activated with it; the message tells
 * customers and the vendor what to use instead.
 */
namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>Texts shown by the neutral template, which carries no vendor key.</summary>
public static class TemplateTexts
{
    public const string Title = "Neutrale Vorlage – kein Kundenprogramm";

    /// <summary>
    /// The "\n\n" breaks split the message into three paragraphs.
    /// </summary>
    public const string Message =
        "Diese Datei ist die neutrale Vorlage des XRechnung PDF Embedders und enthält keinen Herstellerschlüssel. "
        + "Sie kann weder installiert noch als Programm verwendet werden, weil sich damit keine Lizenz aktivieren ließe.\n\n"
        + "Kunden: Bitte installieren Sie das Kunden-Setup „XRechnung_PDF_Embedder_Setup.exe“ des Herstellers. "
        + "Es startet sofort als Testversion und lässt sich später per Lizenzdatei freischalten.\n\n"
        + "Hersteller: Erstellen Sie das Kunden-Setup im XRechnung License Manager unter "
        + "„Schlüssel & Setup → Kunden-Setup erstellen“.";
}
