using XRechnung.Core.Common;

namespace XRechnung.Core.Validation;

/// <summary>
/// Eine einzelne Prüfung der Korrektheitsübersicht.
/// </summary>
public sealed record ValidationCheck(string Id, string Title, CheckStatus Status, string Summary,
    IReadOnlyList<string> Details)
{
    /// <summary>
    /// Shorthand for a check without details; Details is then empty rather than null.
    /// </summary>
    public ValidationCheck(string id, string title, CheckStatus status, string summary)
        : this(id, title, status, summary, Array.Empty<string>())
    {
    }
}

/// <summary>
/// Korrektheitsübersicht: Jede Prüfung steht einzeln mit ihrem Status da. XML-Status und
/// Schema-Status werden getrennt ausgewiesen.
/// </summary>
public sealed class ValidationReport
{
    /// <summary>
    /// The label defaults to UBL, so CII and EN 16931 reports must pass their own.
    /// </summary>
    public ValidationReport(IReadOnlyList<ValidationCheck> checks, string schemaLabel = "UBL-Schema")
    {
        Checks = checks;
        SchemaLabel = schemaLabel;
    }

    public IReadOnlyList<ValidationCheck> Checks { get; }

    /// <summary>Bezeichnung des geprüften Nachweissatzes (UBL-Schema, CII-Schema, EN 16931).</summary>
    public string SchemaLabel { get; }

    /// <summary>
    /// An unknown ID yields NotRun; with repeated IDs the first check wins.
    /// </summary>
    public CheckStatus StatusOf(string id) =>
        Checks.FirstOrDefault(c => c.Id == id)?.Status ?? CheckStatus.NotRun;

    public bool HasFailures => Checks.Any(c => c.Status == CheckStatus.Failed);
    public bool HasWarnings => Checks.Any(c => c.Status == CheckStatus.Warning);

    /// <summary>Die Datei ist technisch einlesbar und wohlgeformt.</summary>
    public bool IsXmlWellFormed
    {
        get
        {
            var status = StatusOf("xml-wellformed");
            // A warning still counts as well-formed.
            return status is CheckStatus.Passed or CheckStatus.Warning;
        }
    }

    /// <summary>
    /// Only Passed counts; a Warning, shown as already invalid in the source invoice, does not.
    /// </summary>
    public bool IsSchemaValid => StatusOf("schema") == CheckStatus.Passed;

    public string XmlStatusText => IsXmlWellFormed ? "XML technisch gültig" : "XML ungültig";

    /// <summary>
    /// Schema-Status mit benanntem Nachweissatz (UBL-Schema, CII-Schema).
    /// </summary>
    public string SchemaStatusText => StatusOf("schema") switch
    {
        CheckStatus.Passed => SchemaLabel + " gültig",
        CheckStatus.Warning => SchemaLabel + " ungültig (bereits in der Ausgangsrechnung)",
        CheckStatus.Failed => SchemaLabel + " ungültig",
        _ => SchemaLabel + " nicht geprüft",
    };

    /// <summary>
    /// XML-Status und Schema-Status nebeneinander.
    /// </summary>
    public string ConformanceSummary => $"{XmlStatusText} · {SchemaStatusText}";
}
