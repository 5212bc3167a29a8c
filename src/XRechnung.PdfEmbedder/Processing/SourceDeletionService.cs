/*
 * Decides whether the source files of a processed invoice may be moved to the recycle bin, and
 * then moves them and sums up the outcome. Evaluate is static and only reads the processing
 * outcome, the settings and the file system; it gathers every unmet safety condition instead of
 * stopping at the first. DeleteSources runs no checks of its own. It hands each path to the
 * injected IRecycleBin and turns the per-file outcomes into one status and a German summary line.
 */
using XRechnung.Core.FileOperations;
using XRechnung.Core.Processing;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Settings;

namespace XRechnung.PdfEmbedder.Processing;

/// <summary>Ergebnis des Papierkorb-Verschiebens einer Datei.</summary>
public sealed record RecycleResult(RecycleOutcome Outcome, string? Message = null);

/// <summary>Ob die Quelldateien gelöscht werden dürfen, und falls nicht, welche Bedingungen fehlen.</summary>
public sealed record DeletionDecision(bool Allowed, IReadOnlyList<string> UnmetConditions);

/// <summary>Ergebnis für eine Quelldatei.</summary>
public sealed record FileDeletionResult(string Path, RecycleOutcome Outcome, string? Message);

/// <summary>Ergebnis des Löschens der Quelldateien.</summary>
public sealed record DeletionReport(DeletionStatus Status, IReadOnlyList<FileDeletionResult> Files, string Summary)
{
    /// <summary>
    /// A shared report with an empty file list, used when deletion is switched off in the settings.
    /// </summary>
    public static DeletionReport NotEnabled { get; } = new(DeletionStatus.NotEnabled, [], "Das Löschen der Quelldateien ist nicht aktiviert.");
}

/// <summary>
/// Verschiebt die Quelldateien nach erfolgreicher Verarbeitung in den Papierkorb – nur wenn alle
/// Sicherheitsbedingungen erfüllt sind, und nie endgültig.
/// </summary>
public sealed class SourceDeletionService(IRecycleBin recycleBin)
{
    /// <summary>Prüft die Sicherheitsbedingungen für das Löschen von <paramref name="protectedTrail"/>.</summary>
    public static DeletionDecision Evaluate(ProcessingOutcome outcome, AppSettings settings, IReadOnlyList<string> protectedTrail)
    {
        // Each condition is checked on its own, so the decision names every missing condition, and
        // Allowed is true only when the list stays empty.
        var unmet = new List<string>();
        if (!settings.DeleteSourcesAfterSuccess)
        {
            unmet.Add("Die Löschfunktion ist nicht aktiviert.");
        }

        // A success flag alone is not enough; the output file must also exist on disk when the
        // check runs.
        if (!outcome.IsSuccess || !File.Exists(outcome.OutputPath))
        {
            unmet.Add("Die neue XRechnung wurde nicht erfolgreich geschrieben.");
        }

        if (!outcome.ReadBackVerified)
        {
            unmet.Add("Die neue Datei wurde nicht erneut geöffnet und vollständig gelesen.");
        }

        // The property pattern also treats a null Integrity as unmet.
        if (outcome.Integrity is not { IsSuccess: true })
        {
            unmet.Add("Nicht alle vorgesehenen Anhänge sind byte-genau enthalten.");
        }

        // A null Report, or any one of the three flags not matching, counts as unmet.
        if (outcome.Report is not { HasFailures: false, IsXmlWellFormed: true, IsSchemaValid: true })
        {
            unmet.Add("Die Validierungsprüfungen (XML, Struktur, Anhänge, Schema) waren nicht alle erfolgreich.");
        }

        // Keeps the output from being deleted when it was written over one of the source paths;
        // the comparison goes through PathRules.AreSamePath rather than string equality.
        if (protectedTrail.Any(path => PathRules.AreSamePath(path, outcome.OutputPath)))
        {
            unmet.Add("Die Ausgabedatei ist mit einer Quelldatei identisch.");
        }

        return new DeletionDecision(unmet.Count == 0, unmet);
    }

    /// <summary>Verschiebt jede Datei in den Papierkorb und fasst das Ergebnis zusammen.</summary>
    public DeletionReport DeleteSources(IReadOnlyList<string> paths)
    {
        // ToList makes each move run exactly once; without it, every Count below would enumerate
        // the lazy Select again and call MoveToRecycleBin again.
        var files = paths.Select(path =>
        {
            var result = recycleBin.MoveToRecycleBin(path);
            return new FileDeletionResult(path, result.Outcome, result.Message);
        }).ToList();

        var recycled = files.Count(f => f.Outcome == RecycleOutcome.Recycled);
        var missing = files.Count(f => f.Outcome == RecycleOutcome.NotFound);
        // Files that were already gone count as handled, not as kept; kept is everything neither
        // Recycled nor NotFound.
        var kept = files.Count - recycled - missing;
        var summary = $"{recycled} von {files.Count} Quelldateien in den Papierkorb verschoben."
            + (missing > 0 ? $" {missing} nicht mehr vorhanden." : string.Empty)
            + (kept > 0 ? $" {kept} nicht gelöscht." : string.Empty);
        // Example: 3 files with 2 recycled and 1 missing give kept 0 and Deleted; 1 recycled and 2
        // failed give PartiallyDeleted; 3 failed give Failed. An empty list gives Deleted with "0
        // von 0".
        var status = kept == 0 ? DeletionStatus.Deleted : kept == files.Count ? DeletionStatus.Failed : DeletionStatus.PartiallyDeleted;
        return new DeletionReport(status, files, summary);
    }
}
