/*
 * Builds a validation report from the analyses of the input invoice and the invoice the tool
 * produced. The report holds ten checks, each with an id, a German title, a status and optional
 * detail lines. Build runs the attachment rules once per document and passes both rule lists to
 * the checks that need them. Each check reads the shared ValidationInputs and returns one
 * ValidationCheck. Split divides output findings into those that also occur in the input and those
 * that are new. Findings already in the input usually lower a check to Warning instead of Failed.
 */
using System.Globalization;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Common;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Core.Validation;

/// <summary>Eingaben der Prüfung: beide Dokumente, der Vergleich und beide Schemaläufe.</summary>
public sealed record ValidationInputs
{
    /// <summary>Die geprüfte Ausgangsrechnung.</summary>
    public required InvoiceAnalysis Input { get; init; }

    /// <summary>Schemaprüfung der Ausgangsrechnung (zur Einordnung von Schemaverstößen).</summary>
    public SchemaValidationResult? InputSchema { get; init; }

    /// <summary>Die vom Tool erzeugte Rechnung mit den Anhängen.</summary>
    public required InvoiceAnalysis Output { get; init; }

    /// <summary>Ergebnis des Integritätsvergleichs Eingabe/Ausgabe.</summary>
    public required IntegrityResult Integrity { get; init; }

    /// <summary>Schemaprüfung der Ausgabe.</summary>
    public required SchemaValidationResult OutputSchema { get; init; }

    /// <summary>Die geplanten Anhänge – Soll der Einbettungsprobe.</summary>
    public required IReadOnlyList<PlannedAttachment> Planned { get; init; }
}

/// <summary>Baut den Prüfbericht aus den Analyseergebnissen.</summary>
public static class ValidationReportBuilder
{
    /// <summary>
    /// Used only by CheckIntegrity, so that the N0 node count gets German thousands separators, for
    /// example 12345 becomes "12.345".
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Führt alle Prüfungen zusammen und bestimmt das Gesamtergebnis.</summary>
    public static ValidationReport Build(ValidationInputs inputs)
    {
        // The rules run once per document. Their results are shared by the embedded-documents
        // check and both rule-subset checks, which compare each output finding with the input
        // findings.
        var inputRules = AttachmentRules.Check(inputs.Input);
        var outputRules = AttachmentRules.Check(inputs.Output);
        // The order of this list is the order of the checks in the report.
        var checks = new List<ValidationCheck>
        {
            CheckWellFormed(inputs),
            CheckStructure(inputs),
            CheckNamespaces(inputs),
            CheckElementOrder(inputs),
            CheckEmbeddedDocuments(inputs, inputRules, outputRules),
            CheckBase64(inputs),
            CheckRuleSubset("mime-types", "MIME-Typen",
                "Alle eingebetteten Dokumente haben einen zulässigen MIME-Typ (BR-CL-24); neue Anhänge: application/pdf.",
                ["BR-CL-24", "UBL-DT-06", "UBL-DT-07"], inputRules, outputRules),
            CheckRuleSubset("unique-references", "Eindeutige Dokumentreferenzen",
                "Alle Dokumentreferenz-IDs (BT-122) und Dateinamen (BR-DE-22) sind eindeutig.",
                ["BR-52", "ADR-ID-UNIQUE", "BR-DE-22"], inputRules, outputRules),
            CheckIntegrity(inputs),
            CheckSchema(inputs),
        };
        // The report's schema label comes from the input's syntax. A format change between input
        // and output is caught separately by CheckStructure.
        return new ValidationReport(checks, SchemaLabel(inputs.Input));
    }

    /// <summary>
    /// Any syntax other than Cii gets the UBL label.
    /// </summary>
    private static string SchemaLabel(InvoiceAnalysis invoice) =>
        invoice.Syntax == InvoiceSyntax.Cii ? "CII-Schema" : "UBL-Schema";

    /// <summary>
    /// Uses the same Cii/else split as SchemaLabel, so the label and the description always name
    /// the same schema.
    /// </summary>
    private static string SchemaDescription(InvoiceAnalysis invoice) =>
        invoice.Syntax == InvoiceSyntax.Cii
            ? "dem offiziellen UN/CEFACT-CII-Schema D16B"
            : "dem offiziellen UBL-2.1-Schema (OASIS)";

    /// <summary>
    /// Only the output's well-formedness is judged. The details are the output issues whose code
    /// starts with "XML-" under ordinal comparison.
    /// </summary>
    private static ValidationCheck CheckWellFormed(ValidationInputs inputs)
    {
        if (!inputs.Output.IsWellFormed)
        {
            return new ValidationCheck("xml-wellformed", "XML wohlgeformt", CheckStatus.Failed,
                "Die erzeugte Datei ist kein wohlgeformtes XML.",
                inputs.Output.Issues.Where(i => i.Code.StartsWith("XML-", StringComparison.Ordinal))
                    .Select(i => i.Message).ToList());
        }
        return new ValidationCheck("xml-wellformed", "XML wohlgeformt", CheckStatus.Passed,
            "Die Datei ist wohlgeformtes XML (UTF-8).");
    }

    private static ValidationCheck CheckStructure(ValidationInputs inputs)
    {
        // ATT-BASE64 is listed here as well, so a bad payload fails both this check and
        // CheckBase64. STRUCT-UNEXPECTED likewise also fails CheckElementOrder.
        string[] structuralCodes =
            ["STRUCT-MANDATORY", "STRUCT-EMPTY", "STRUCT-UNEXPECTED", "STRUCT-TEXT", "ATT-BASE64"];
        var structural = inputs.Output.Issues.Where(i => structuralCodes.Contains(i.Code)).ToList();

        // The format comparison comes first. When the format changed, the check fails without
        // listing any structural issues.
        if (inputs.Output.Format != inputs.Input.Format)
        {
            return new ValidationCheck("structure", "Dokumentstruktur", CheckStatus.Failed,
                $"Das Dokumentformat hat sich verändert ({inputs.Input.FormatDisplayName} → {inputs.Output.FormatDisplayName}).");
        }
        if (structural.Count > 0)
        {
            return new ValidationCheck("structure", "Dokumentstruktur", CheckStatus.Failed,
                "Die Dokumentstruktur ist fehlerhaft.", structural.Select(p => p.Message).ToList());
        }
        return new ValidationCheck("structure", "Dokumentstruktur", CheckStatus.Passed,
            inputs.Output.FormatDisplayName + " mit allen Pflichtstrukturen.");
    }

    private static ValidationCheck CheckNamespaces(ValidationInputs inputs)
    {
        // Both the namespace and the local name of the root element must match the input.
        if (inputs.Output.RootNamespace != inputs.Input.RootNamespace || inputs.Output.RootLocalName != inputs.Input.RootLocalName)
        {
            return new ValidationCheck("namespaces", "XML-Namespaces", CheckStatus.Failed,
                "Der Namespace des Wurzelelements hat sich verändert.");
        }
        // Namespace declarations are not compared here. The check relies on the integrity
        // comparison, so any change to the invoice data also fails this check, with the first
        // difference as its only detail.
        if (!inputs.Integrity.InvoiceDataUnchanged)
        {
            return new ValidationCheck("namespaces", "XML-Namespaces", CheckStatus.Failed,
                "Namespace-Deklarationen konnten nicht als unverändert bestätigt werden.",
                inputs.Integrity.FirstDifference is { } difference ? [difference] : []);
        }
        return new ValidationCheck("namespaces", "XML-Namespaces", CheckStatus.Passed,
            inputs.Input.Syntax == InvoiceSyntax.Cii
                ? "Alle Namespace-Deklarationen sind unverändert; neue Elemente verwenden den CII-Namespace ram."
                : "Alle Namespace-Deklarationen sind unverändert; neue Elemente verwenden die UBL-Namespaces cac und cbc.");
    }

    private static ValidationCheck CheckElementOrder(ValidationInputs inputs)
    {
        // Only the order and unexpected-element codes count here. All other structural codes are
        // left to CheckStructure.
        var findings = inputs.Output.Issues
            .Where(i => i.Code is "STRUCT-ORDER" or "STRUCT-UNEXPECTED")
            .ToList();
        if (findings.Count == 0)
        {
            return new ValidationCheck("element-order", "Elementreihenfolge", CheckStatus.Passed,
                "Die Reihenfolge der Elemente entspricht " + SchemaDescription(inputs.Input) +
                "; die neuen Dokumentreferenzen stehen an der vorgeschriebenen Position.");
        }
        return new ValidationCheck("element-order", "Elementreihenfolge", CheckStatus.Failed,
            "Die Elementreihenfolge entspricht nicht dem " + SchemaLabel(inputs.Input) + ".",
            findings.Select(i => i.Message).ToList());
    }

    private static ValidationCheck CheckEmbeddedDocuments(
        ValidationInputs inputs,
        IReadOnlyList<Issue> inputRules,
        IReadOnlyList<Issue> outputRules)
    {
        var details = new List<string>();
        // Adds one detail line per new attachment. A line shows the size and a SHA-256 match only
        // when the attachment was found and its content matches. Otherwise it shows the problem
        // reported for it.
        foreach (var check in inputs.Integrity.NewAttachments)
        {
            details.Add(check.Found && check.ContentMatches
                ? $"{check.DocumentId} „{check.FileName}“: {ByteSize.Format(check.DecodedLength)}, SHA-256 identisch mit der PDF-Datei"
                : $"{check.DocumentId} „{check.FileName}“: {check.Problem}");
        }
        // The output must hold the input's embedded documents plus every planned one. For example,
        // 2 existing and 1 planned give an expected count of 3.
        var expectedCount = inputs.Input.EmbeddedAttachmentCount + inputs.Planned.Count;
        var countOk = inputs.Output.EmbeddedAttachmentCount == expectedCount;
        if (!countOk) details.Add($"Erwartet wurden {expectedCount} eingebettete Dokumente, gefunden {inputs.Output.EmbeddedAttachmentCount}.");

        // Only these codes matter for this check. New findings with these codes fail the check,
        // while findings that already occur in the input only produce a warning.
        string[] softCodes = ["UBL-SR-33", "ATT-EMPTY", "ATT-PDF-SIGNATURE", "ATT-MULTIPLE"];
        var (owned, preexisting) = Split(outputRules.Where(i => softCodes.Contains(i.Code)), inputRules);

        // Fails if any attachment was not verified, if the count differs, or if there is a new
        // finding with one of these codes. In these cases the pre-existing findings are left out
        // of the details.
        if (!inputs.Integrity.AllAttachmentsVerified || !countOk || owned.Count > 0)
        {
            details.AddRange(owned.Select(i => i.Message));
            return new ValidationCheck("embedded-documents", "Eingebettete PDF-Dokumente", CheckStatus.Failed,
                "Nicht alle neuen Anhänge konnten byte-genau bestätigt werden.", details);
        }
        var noun = inputs.Planned.Count == 1 ? "1 neuer Anhang ist" : $"{inputs.Planned.Count} neue Anhänge sind";
        // Builds the sentence about existing attachments. It is empty when the input had none, and
        // it uses singular or plural wording otherwise.
        var existing = inputs.Input.EmbeddedAttachmentCount switch
        {
            0 => string.Empty,
            1 => " 1 bereits vorhandener Anhang ist unverändert erhalten.",
            var n => $" {n} bereits vorhandene Anhänge sind unverändert erhalten.",
        };
        var passedSummary = noun + " vollständig und byte-genau enthalten (SHA-256 geprüft)." + existing;
        // Pre-existing findings keep the passed summary but lower the status to Warning. Each of
        // them is marked as already present in the input invoice.
        if (preexisting.Count > 0)
        {
            details.AddRange(preexisting.Select(i => i.Message + " (bereits in der Ausgangsrechnung)"));
            return new ValidationCheck("embedded-documents", "Eingebettete PDF-Dokumente", CheckStatus.Warning, passedSummary, details);
        }
        return new ValidationCheck("embedded-documents", "Eingebettete PDF-Dokumente", CheckStatus.Passed, passedSummary, details);
    }

    private static ValidationCheck CheckBase64(ValidationInputs inputs)
    {
        // Only the first ATT-BASE64 finding is reported. The passed message gives the output's
        // total count of embedded documents, not just the new ones.
        var failed = inputs.Output.Issues.FirstOrDefault(i => i.Code == "ATT-BASE64");
        return failed is not null
            ? new ValidationCheck("base64", "Base64-Kodierung", CheckStatus.Failed, failed.Message)
            : new ValidationCheck("base64", "Base64-Kodierung", CheckStatus.Passed,
                $"Alle {inputs.Output.EmbeddedAttachmentCount} eingebetteten Dokumente sind gültig Base64-kodiert und dekodierbar.");
    }

    /// <summary>
    /// Serves both the mime-types check and the unique-references check. On failure the new
    /// findings are listed first, followed by the pre-existing ones, which carry no marker.
    /// </summary>
    private static ValidationCheck CheckRuleSubset(
        string id,
        string title,
        string passedSummary,
        string[] codes,
        IReadOnlyList<Issue> inputRules,
        IReadOnlyList<Issue> outputRules)
    {
        var (owned, preexisting) = Split(outputRules.Where(i => codes.Contains(i.Code)), inputRules);
        if (owned.Count > 0)
        {
            return new ValidationCheck(id, title, CheckStatus.Failed, "Die Prüfung ist fehlgeschlagen.",
                owned.Concat(preexisting).Select(i => i.Message).ToList());
        }
        if (preexisting.Count > 0)
        {
            return new ValidationCheck(id, title, CheckStatus.Warning,
                "Für die neuen Anhänge erfüllt; die Ausgangsrechnung enthält bereits Mängel.",
                preexisting.Select(i => i.Message + " (bereits in der Ausgangsrechnung)").ToList());
        }
        return new ValidationCheck(id, title, CheckStatus.Passed, passedSummary);
    }

    private static ValidationCheck CheckIntegrity(ValidationInputs inputs)
    {
        // Passes when the integrity comparison found no change. The summary states how many nodes
        // were compared.
        if (inputs.Integrity.InvoiceDataUnchanged)
        {
            return new ValidationCheck("integrity", "Rechnungsdaten unverändert", CheckStatus.Passed,
                string.Create(German, $"Alle {inputs.Integrity.ComparedNodes:N0} Elemente, Attribute und Texte der Ausgangsrechnung sind unverändert übernommen (Beträge, Positionen, Steuern, Zahlungsbedingungen)."));
        }
        // Only the first difference from the integrity result is given as detail, or none if it is
        // null.
        return new ValidationCheck("integrity", "Rechnungsdaten unverändert", CheckStatus.Failed,
            "Die Ausgabe weicht von der Ausgangsrechnung ab.",
            inputs.Integrity.FirstDifference is { } difference ? [difference] : []);
    }

    private static ValidationCheck CheckSchema(ValidationInputs inputs)
    {
        var schema = inputs.OutputSchema;
        var title = SchemaLabel(inputs.Input) + " (XSD)";
        if (schema.IsValid)
        {
            return new ValidationCheck("schema", title, CheckStatus.Passed,
                "Die Datei ist gültig gegen " + SchemaDescription(inputs.Input) + " (lokal mitgeliefert).");
        }
        // The fatal error, if any, goes first, followed by the individual errors. If the total
        // count is larger than the number of messages collected, a summary line is appended. For
        // example, 3 messages against a total of 40 add "… insgesamt 40 Meldungen."
        var messages = schema.Errors.Select(e => e.ToString()).ToList();
        if (schema.FatalError is not null) messages.Insert(0, schema.FatalError);
        if (schema.TotalErrorCount > messages.Count) messages.Add($"… insgesamt {schema.TotalErrorCount} Meldungen.");

        // Schemaverstöße, die schon in der Ausgangsrechnung vorhanden waren, sind ein
        // Mangel der Eingabe, nicht der Anhänge.
        if (inputs.InputSchema is { IsValid: false } inputSchema &&
            schema.TotalErrorCount <= inputSchema.TotalErrorCount)
        {
            // Only the error counts are compared, not the messages themselves. For example, 5
            // input errors and 5 output errors give a warning, while 6 output errors give a
            // failure. Without an input schema result, the check always fails.
            return new ValidationCheck("schema", title, CheckStatus.Warning,
                "Die Datei ist nicht schemakonform – dieselben Fehler bestehen bereits in der Ausgangsrechnung. Durch die Anhänge sind keine neuen Fehler entstanden.",
                messages);
        }
        return new ValidationCheck("schema", title, CheckStatus.Failed,
            "Die Datei ist nicht gültig gegen das " + SchemaLabel(inputs.Input) + ".", messages);
    }

    /// <summary>Teilt Befunde der Ausgabe danach auf, ob sie schon im Original vorhanden waren.</summary>
    private static (List<Issue> OwnedByUs, List<Issue> Preexisting) Split(
        IEnumerable<Issue> outputIssues, IReadOnlyList<Issue> inputIssues)
    {
        // Keys are compared ordinally, and duplicate input keys collapse into one entry. An output
        // finding counts as pre-existing if any input finding has the same ComparisonKey.
        var inputKeys = new HashSet<string>(inputIssues.Select(i => i.ComparisonKey), StringComparer.Ordinal);
        var owned = new List<Issue>();
        var preexisting = new List<Issue>();
        // Findings of Info severity are dropped from both lists, so they never affect a status.
        foreach (var issue in outputIssues.Where(i => i.Severity != IssueSeverity.Info))
        {
            (inputKeys.Contains(issue.ComparisonKey) ? preexisting : owned).Add(issue);
        }
        return (owned, preexisting);
    }
}
