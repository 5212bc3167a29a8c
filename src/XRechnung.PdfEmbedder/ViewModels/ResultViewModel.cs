/*
 * Converts one ProcessingOutcome and its DeletionReport into fixed display values, all computed
 * once in the constructor. These include the overall status with its title and message, output
 * file texts, conformance chips, check rows, per-file deletion rows and a combined warning list. A
 * deletion that only partly worked or failed lowers an otherwise clean success to a warning and
 * adds its summary to the warnings. Everything except Warnings is read-only after construction.
 */
using XRechnung.Core.Common;
using XRechnung.Core.Processing;
using XRechnung.Core.Validation;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Persistence;
using XRechnung.PdfEmbedder.Presentation;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>XML-Prüfung oder XSD-Schema als Prüfchip.</summary>
public sealed record ConformanceChip(string Text, StatusKind Status, string ToolTip);

/// <summary>Ergebnis einer Verarbeitung – Erfolg oder Fehler.</summary>
public sealed class ResultViewModel
{
    /// <summary>
    /// A null trialNote means the run was not a trial, and IsTrial is derived from that alone.
    /// </summary>
    public ResultViewModel(ProcessingOutcome outcome, DeletionReport deletion, string? trialNote = null)
    {
        TrialNote = trialNote;
        Outcome = outcome;
        Deletion = deletion;

        OutputPath = outcome.OutputPath;
        OutputFileName = Path.GetFileName(outcome.OutputPath);
        // GetDirectoryName yields null for a root path such as C:\, so the directory text falls
        // back to empty.
        OutputDirectory = Path.GetDirectoryName(outcome.OutputPath) ?? string.Empty;
        // A size of 0 or less is shown as "–" instead of a formatted value.
        OutputSizeText = outcome.OutputSize > 0 ? $"{ByteSize.Format(outcome.OutputSize)} ({ByteSize.FormatExact(outcome.OutputSize)})" : "–";
        DurationText = Display.Duration(outcome.Duration);
        EmbeddedText = outcome.IsSuccess
            ? $"{outcome.TotalEmbeddedCount} insgesamt, davon {outcome.NewAttachmentCount} neu"
            : "–";
        // Without a validation report the check list is empty, which makes HasChecks false.
        Checks = outcome.Report?.Checks.Select(CheckItemViewModel.FromCheck).ToList() ?? [];

        // Arms are checked in order. Success without a deletion problem maps to Success. Success
        // with a deletion problem, and any SuccessWithWarnings, map to Warning. Cancelled maps to
        // Cancelled. Every other status becomes Error, using the error's own title and message
        // when present and generic text otherwise.
        bool deletionProblem = deletion.Status is DeletionStatus.PartiallyDeleted or DeletionStatus.Failed;
        (StatusKind status, string title, string message) = outcome.Status switch
        {
            ProcessingStatus.Success when !deletionProblem =>
                (StatusKind.Success, "Erfolgreich erstellt", "Die neue XRechnung wurde erstellt, vollständig geprüft und gespeichert."),
            ProcessingStatus.Success or ProcessingStatus.SuccessWithWarnings =>
                (StatusKind.Warning, "Erfolgreich erstellt – mit Hinweisen", "Die neue XRechnung wurde erstellt und gespeichert. Bitte beachten Sie die Hinweise unten."),
            ProcessingStatus.Cancelled =>
                (StatusKind.Cancelled, "Abgebrochen", "Die Verarbeitung wurde abgebrochen. Es wurde keine Datei erstellt und keine Quelldatei verändert."),
            _ =>
                (StatusKind.Error, outcome.Error?.Title ?? "Erstellung fehlgeschlagen", outcome.Error?.Message ?? "Die XRechnung konnte nicht erstellt werden."),
        };

        Status = status;
        Title = title;
        Message = message;
        ErrorDetails = outcome.Error?.TechnicalDetails;

        var validationReport = outcome.Report;
        // Each chip takes its status from the report check with the id "xml-wellformed" or
        // "schema". The schema tooltip names CII only when SchemaLabel is exactly "CII-Schema",
        // and names UBL for any other label.
        Chips = validationReport is null
            ? []
            : [
                new ConformanceChip(validationReport.XmlStatusText, CheckItemViewModel.FromCheckStatus(validationReport.StatusOf("xml-wellformed")),
                    "Wohlgeformtheit, Dokumentstruktur, Namespaces, Elementreihenfolge und Anhänge."),
                new ConformanceChip(validationReport.SchemaStatusText, CheckItemViewModel.FromCheckStatus(validationReport.StatusOf("schema")),
                    validationReport.SchemaLabel == "CII-Schema"
                        ? "Validierung gegen das offizielle UN/CEFACT-CII-Schema D16B (XSD)."
                        : "Validierung gegen das offizielle OASIS-UBL-2.1-Schema (XSD)."),
            ];

        DeletionText = HistoryEntry.DeletionDisplayName(deletion.Status);
        DeletionSummary = deletion.Summary;
        // Deleted maps to Success, PartiallyDeleted and Failed map to Warning, and NotEnabled maps
        // to Neutral. Any remaining status falls through to Cancelled.
        DeletionStatusKind = deletion.Status switch
        {
            DeletionStatus.Deleted => StatusKind.Success,
            DeletionStatus.PartiallyDeleted or DeletionStatus.Failed => StatusKind.Warning,
            DeletionStatus.NotEnabled => StatusKind.Neutral,
            _ => StatusKind.Cancelled,
        };
        DeletionItems = deletion.Files.Select(f =>
        {
            // NotFound counts as success because the file is already gone. Every other outcome
            // except Recycled is shown as a warning.
            var kind = f.Outcome is RecycleOutcome.Recycled or RecycleOutcome.NotFound ? StatusKind.Success : StatusKind.Warning;
            string msg = f.Outcome switch
            {
                RecycleOutcome.Recycled => "In den Papierkorb verschoben",
                RecycleOutcome.NotFound => "Bereits nicht mehr vorhanden",
                RecycleOutcome.NotRecycled => f.Message ?? "Nicht gelöscht",
                _ => f.Message ?? "Löschen fehlgeschlagen",
            };
            return new CheckItemViewModel(Path.GetFileName(f.Path), kind, msg);
        }).ToList();

        // Warnings is a copy of the outcome's warnings, so appending the deletion summary does not
        // alter the outcome. That summary then appears both here and in DeletionSummary.
        Warnings = outcome.Warnings.ToList();
        if (deletionProblem) Warnings.Add(deletion.Summary);
    }

    public ProcessingOutcome Outcome { get; }
    public DeletionReport Deletion { get; }
    public StatusKind Status { get; }
    public string? TrialNote { get; }
    public bool IsTrial => TrialNote is not null;
    public string Title { get; }
    public string Message { get; }
    public string? ErrorDetails { get; }
    public bool HasErrorDetails => !string.IsNullOrWhiteSpace(ErrorDetails);
    public bool IsSuccess => Outcome.IsSuccess;
    /// <summary>
    /// IsFailure is true for any outcome that is not a success, including a cancelled run.
    /// </summary>
    public bool IsFailure => !Outcome.IsSuccess;
    public string OutputPath { get; }
    public string OutputFileName { get; }
    public string OutputDirectory { get; }
    public string OutputSizeText { get; }
    public string DurationText { get; }
    public string EmbeddedText { get; }
    /// <summary>Zwei Chips: XML-Prüfung und XSD-Schema mit tatsächlichem Ergebnis; leer ohne Prüfbericht.</summary>
    public IReadOnlyList<ConformanceChip> Chips { get; }
    public IReadOnlyList<CheckItemViewModel> Checks { get; }
    public bool HasChecks => Checks.Count > 0;
    public string DeletionText { get; }
    public string DeletionSummary { get; }
    public StatusKind DeletionStatusKind { get; }
    /// <summary>
    /// The deletion section is hidden only when deletion was not enabled. A skipped or failed
    /// deletion is still shown.
    /// </summary>
    public bool ShowDeletion => Deletion.Status != DeletionStatus.NotEnabled;
    public IReadOnlyList<CheckItemViewModel> DeletionItems { get; }
    public List<string> Warnings { get; }
    public bool HasWarnings => Warnings.Count > 0;
}
