using System.Threading;
using System.Xml;
using System.Xml.Schema;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Core.Validation;

/// <summary>
/// Eine einzelne Schema-Meldung.
/// </summary>
public sealed record SchemaValidationMessage(string Message, int LineNumber, int LinePosition)
{
    /// <summary>
    /// A line of 0 means no position is known, so the message stands alone.
    /// </summary>
    public override string ToString() =>
        LineNumber > 0 ? $"Zeile {LineNumber}, Spalte {LinePosition}: {Message}" : Message;
}

/// <summary>
/// Ergebnis einer XSD-Prüfung. Im Gegensatz zur schlichten Ausnahmebehandlung des bloßen
/// Einlesens erhält man hier jede XSD-Abweichung samt Zeilen-/Spaltenangabe.
/// </summary>
public sealed record SchemaValidationResult(
    bool IsValid,
    IReadOnlyList<SchemaValidationMessage> Errors,
    IReadOnlyList<SchemaValidationMessage> Warnings,
    int TotalErrorCount,
    string? FatalError);

/// <summary>
/// Prüft ein XRechnung-Dokument gegen die lokal mitgelieferten XSD-Schemata.
/// </summary>
public sealed class InvoiceSchemaValidator
{
    /// <summary>Obergrenze der im Ergebnis ausgelieferten Meldungen.</summary>
    public const int MaxReportedMessages = 50;

    /// <summary>
    /// The lock is static, so validation runs one at a time across all instances; every reader uses
    /// the shared InvoiceSchemas.SchemaSet.
    /// </summary>
    private static readonly Lock ValidationLock = new();

    public SchemaValidationResult Validate(string path, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan);
        return Validate(stream, cancellationToken);
    }

    public SchemaValidationResult Validate(Stream stream, CancellationToken cancellationToken = default)
    {
        var errors = new List<SchemaValidationMessage>();
        var warnings = new List<SchemaValidationMessage>();
        int totalErrors = 0;
        bool schemaGap = false;

        var settings = SecureXml.CreateReaderSettings();
        settings.ValidationType = ValidationType.Schema;

        settings.ValidationFlags =
            XmlSchemaValidationFlags.ReportValidationWarnings |
            XmlSchemaValidationFlags.ProcessIdentityConstraints |
            XmlSchemaValidationFlags.AllowXmlAttributes;

        // Every error is counted, but at most 50 errors and 50 warnings are kept. For example, 120
        // errors give 50 entries and a TotalErrorCount of 120. Warnings are never counted; a
        // schema-gap warning is noted even when the cap drops it.
        settings.ValidationEventHandler += (_, e) =>
        {
            var message = new SchemaValidationMessage(
                e.Message,
                e.Exception?.LineNumber ?? 0,
                e.Exception?.LinePosition ?? 0);

            if (e.Severity == XmlSeverityType.Error)
            {
                totalErrors++;
                if (errors.Count < MaxReportedMessages) errors.Add(message);
            }
            else
            {
                schemaGap |= e.Message.Contains("schema information", StringComparison.OrdinalIgnoreCase)
                             || e.Message.Contains("Schemainformation", StringComparison.OrdinalIgnoreCase);
                if (warnings.Count < MaxReportedMessages) warnings.Add(message);
            }
        };

        // A fatal parse error counts as one extra error, and the messages collected before it are
        // kept.
        try
        {
            using (ValidationLock.EnterScope())
            {
                settings.Schemas = InvoiceSchemas.SchemaSet;
                using var reader = XmlReader.Create(stream, settings);
                // Cancellation is checked every 1024 nodes, when the low ten bits of the counter
                // are zero.
                var counter = 0;
                while (reader.Read()) if (((++counter) & 1023) == 0) cancellationToken.ThrowIfCancellationRequested();
            }
        }
        catch (XmlException ex)
        {
            // In .NET endet die Prüfung – anders als bei libxml2 – beim ersten Fehler:
            // Was nach dem Abbruchpunkt steckt, ist damit noch nicht bestätigt gültig.
            return new SchemaValidationResult(false, errors, warnings, totalErrors + 1,
                SecureXml.DescribeXmlError(ex));
        }

        // Fehlt das Schema eines referenzierten Namensraums, meldet .NET das nur als
        // Warnung. Für die Schlussbewertung werten wir das als nicht bestanden.
        // Any number of schema-gap warnings adds exactly one to the total.
        return new SchemaValidationResult(
            totalErrors == 0 && !schemaGap,
            errors,
            warnings,
            totalErrors + (schemaGap ? 1 : 0),
            FatalError: null);
    }
}
