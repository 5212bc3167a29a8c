/*
 * Checks the document references of an analysed invoice and returns their rule violations as a
 * list of errors and warnings. Each reference first gets its ID and description count checked.
 * References with an embedded binary then go through the binary-count, MIME-type, file-name,
 * emptiness and PDF-signature checks. Two passes over all references then report duplicate IDs and
 * duplicate embedded file names. The invoice syntax decides only the bracketed rule prefix shown
 * in a message, never the issue code.
 */
using XRechnung.Core.Common;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Core.Validation;

/// <summary>
/// Fachliche Regeln für die eingebetteten Anhänge (Dokumentreferenzen, UBL BG-24 /
/// CII ZV-161): Pflichtfelder, zulässige MIME-Typen und Dateinamensregeln.
/// </summary>
public static class AttachmentRules
{
    public const string CodeMissingId = "BR-52";
    public const string CodeDuplicateId = "ADR-ID-UNIQUE";
    public const string CodeMissingMime = "UBL-DT-06";
    public const string CodeMissingFileName = "UBL-DT-07";
    public const string CodeMimeNotAllowed = "BR-CL-24";
    public const string CodeDuplicateFileName = "BR-DE-22";
    public const string CodeDescriptionCount = "UBL-SR-33";

    /// <summary>Hinweis aus der inhaltlichen Prüfung – nur diagnostisch, nie ein Fehler.</summary>
    public const string CodePdfSignature = "ATT-PDF-SIGNATURE";
    public const string CodeEmptyAttachment = "ATT-EMPTY";
    /// <summary>
    /// Raised as an error, while the empty-attachment and PDF-signature checks are raised as
    /// warnings.
    /// </summary>
    public const string CodeMultipleBinaries = "ATT-MULTIPLE";

    /// <summary>Die nach CEF/EN 16931 zulässigen MIME-Typen embedded documents.</summary>
    public static readonly IReadOnlySet<string> AllowedMimeCodes = new HashSet<string>(StringComparer.Ordinal)
    {
        "application/pdf",
        "image/png",
        "image/jpeg",
        "text/csv",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "application/vnd.oasis.opendocument.spreadsheet",
    };

    public static IReadOnlyList<Issue> Check(InvoiceAnalysis analysis)
    {
        var issues = new List<Issue>();
        var references = analysis.DocumentReferences;

        bool cii = analysis.Syntax == InvoiceSyntax.Cii;
        // For CII, missing-MIME and missing-file-name messages carry no bracketed prefix, but the
        // issue code is still the UBL constant.
        string mimePrefix = cii ? string.Empty : "[UBL-DT-06] ";
        string fileNamePrefix = cii ? string.Empty : "[UBL-DT-07] ";
        string descriptionPrefix = cii ? "[CII-SR-475] " : "[UBL-SR-33] ";

        foreach (var reference in references)
        {
            // Falls back only on null: a file name of "" stays the label. With FileName null, Id
            // null and Position 3, the label is "Dokumentreferenz Nr. 3".
            string label = reference.FileName ?? reference.Id ?? $"Dokumentreferenz Nr. {reference.Position}";

            if (string.IsNullOrWhiteSpace(reference.Id))
            {
                issues.Add(Issue.Error(CodeMissingId,
                    $"[BR-52] Die Dokumentreferenz Nr. {reference.Position} hat keine ID (BT-122).",
                    $"#{reference.Position}", null));
            }

            if (reference.DescriptionCount > 1)
            {
                issues.Add(Issue.Error(CodeDescriptionCount,
                    descriptionPrefix + $"„{label}“ enthält mehr als eine Beschreibung.",
                    reference.Id, null));
            }

            // References without an embedded binary skip the checks below but still take part in
            // the duplicate-ID pass.
            if (!reference.HasEmbeddedDocument)
            {
                continue;
            }

            if (reference.EmbeddedCount > 1)
            {
                issues.Add(Issue.Error(CodeMultipleBinaries,
                    (cii ? "[CII-SR-476] " : string.Empty) +
                    $"„{label}“ enthält mehr als ein eingebettetes Dokument.",
                    reference.Id, null));
            }

            if (string.IsNullOrWhiteSpace(reference.MimeCode))
            {
                issues.Add(Issue.Error(CodeMissingMime,
                    mimePrefix + $"Für den Anhang „{label}“ fehlt der MIME-Typ (mimeCode).",
                    reference.Id,
                    null));
            }
            else if (!AllowedMimeCodes.Contains(reference.MimeCode))
            {
                // The set uses ordinal comparison, so "Application/PDF" is reported as not
                // allowed.
                issues.Add(Issue.Error(CodeMimeNotAllowed,
                    $"[BR-CL-24] Der MIME-Typ „{reference.MimeCode}“ des Anhangs „{label}“ ist nicht zulässig.",
                    reference.Id,
                    null));
            }

            if (string.IsNullOrWhiteSpace(reference.FileName))
            {
                // The label could be blank here, so the message names the ID instead.
                issues.Add(Issue.Error(CodeMissingFileName,
                    fileNamePrefix + $"Für den Anhang „{reference.Id}“ fehlt der Dateiname (filename).",
                    reference.Id,
                    null));
            }

            if (reference.DecodedSize == 0)
            {
                issues.Add(Issue.Warning(CodeEmptyAttachment,
                    $"Der Anhang „{label}“ ist leer.",
                    reference.Id, null));
            }
            else if (reference.MimeCode == "application/pdf" && reference.HasPdfSignature is false)
            {
                // Checked only for a non-empty attachment whose MIME code is exactly
                // "application/pdf". A null HasPdfSignature (not determined) gives no warning.
                issues.Add(Issue.Warning(CodePdfSignature,
                    $"Der Anhang „{label}“ ist als PDF gekennzeichnet, hat aber keine PDF-Dateisignatur.",
                    reference.Id, null));
            }
        }

        // IDs are trimmed and compared case-insensitively, so "a1" and " A1 " count as duplicates.
        // Each group is reported once, keyed by its first trimmed ID.
        foreach (var duplicate in references.Where(r => !string.IsNullOrWhiteSpace(r.Id))
                     .GroupBy(r => r.Id.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
        {
            issues.Add(Issue.Error(CodeDuplicateId,
                $"Die Dokumentreferenz-ID „{duplicate.Key}“ ist mehrfach vergeben.", duplicate.Key, null));
        }

        // BR-DE-22: Dateinamen eingebetteter Anhänge müssen eindeutig sein.
        foreach (var duplicateName in references.Where(r => r.HasEmbeddedDocument && !string.IsNullOrWhiteSpace(r.FileName))
                     .GroupBy(r => r.FileName!, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
        {
            // File names are not trimmed but are compared case-insensitively. Only references with
            // an embedded binary are considered.
            issues.Add(Issue.Error(CodeDuplicateFileName,
                $"[BR-DE-22] Der Dateiname „{duplicateName.Key}“ wird von mehreren eingebetteten Anhängen verwendet.",
                duplicateName.Key, null));
        }

        // Per-reference issues come in reference order, followed by duplicate IDs, then duplicate
        // file names.
        return issues;
    }
}
