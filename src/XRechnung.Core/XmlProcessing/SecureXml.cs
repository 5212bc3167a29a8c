using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;

namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Sichere Verarbeitung externer XML-Eingaben. Der Parser ist überall ohne DTD-Verarbeitung,
/// ohne externe Ressourcen (XXE) und ohne nennenswerte Entity-Expansion verwendet.
/// </summary>
internal static class SecureXml
{
    /// <summary>Maximale Zeichenzahl eines XML-Dokuments (Schutz gegen übergroße Eingaben).</summary>
    public const long MaxCharactersInDocument = 100L * 1024 * 1024;

    /// <summary>Einstellungen für die Dokumentverarbeitung.</summary>
    public static XmlReaderSettings CreateReaderSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        MaxCharactersFromEntities = 0,
        MaxCharactersInDocument = MaxCharactersInDocument,
        IgnoreWhitespace = false,
        IgnoreComments = false,
        IgnoreProcessingInstructions = false,
        CheckCharacters = true,
        CloseInput = false,
        ValidationType = ValidationType.None,
    };

    /// <summary>Erstellt einen sicher konfigurierten <see cref="XmlReader"/> über einem Stream.</summary>
    public static XmlReader CreateReader(Stream stream) => XmlReader.Create(stream, CreateReaderSettings());

    /// <summary>
    /// Returns e.g. "Zeile 3, Spalte 7". A line number of 0 means the parser had no position, so no
    /// coordinates are shown.
    /// </summary>
    public static string DescribePosition(XmlException ex) =>
        ex.LineNumber > 0
            ? $"Zeile {ex.LineNumber}, Spalte {ex.LinePosition}"
            : "unbekannte Position";

    /// <summary>
    /// Readers without IXmlLineInfo, or without line info, fall back to the unknown-position text.
    /// </summary>
    public static string DescribePosition(XmlReader reader) =>
        reader as IXmlLineInfo is { } info && info.HasLineInfo()
            ? $"Zeile {info.LineNumber}, Spalte {info.LinePosition}"
            : "unbekannte Position";

    /// <summary>Verständliche Rückmeldung für verbreitete XML-Fehler (vor allem DOCTYPE/DTD).</summary>
    public static string DescribeXmlError(XmlException ex)
    {
        var message = ex.Message;
        // With DtdProcessing.Prohibit, a DOCTYPE aborts parsing with an XmlException, which is
        // recognised here by its message text.
        if (message.Contains("DTD", StringComparison.OrdinalIgnoreCase))
        {
            return "Die Datei enthält eine Dokumenttyp-Deklaration (DOCTYPE/DTD). Aus Sicherheitsgründen werden DTDs nicht verarbeitet; eine gültige XRechnung enthält keine DTD.";
        }

        // The message text follows the runtime's UI language, so only this English and German
        // wording is recognised; other wording falls through to the generic message.
        if (message.Contains("Root element is missing", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Stammelement fehlt", StringComparison.OrdinalIgnoreCase))
        {
            return "Die Datei ist leer oder enthält kein XML-Wurzelelement.";
        }

        return "Die Datei ist kein wohlgeformtes XML (" + DescribePosition(ex) + ").";
    }
}
