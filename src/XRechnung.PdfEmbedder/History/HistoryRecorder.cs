/*
 * Turns the results of one processing run into a HistoryEntry and optionally saves it. The inputs
 * are the analysed invoice, the planned attachments, the processing outcome and the deletion
 * report. Build only assembles the entry, and Record then appends it to the HistoryStore, so a
 * caller needs both calls to persist a run. Settings are read through `_settings.Current` on each
 * call, so changes take effect on the next Build, Record or ApplyRetention. Record and
 * ApplyRetention log I/O and access errors and return a fallback value; other exceptions
 * propagate.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.FileOperations;
using XRechnung.Core.Processing;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Platform;

namespace XRechnung.PdfEmbedder.History;

/// <summary>Creates the artefact-free history entry of one processing run.</summary>
public sealed class HistoryRecorder
{
    private readonly HistoryStore _store;
    private readonly SettingsService _settings;
    private readonly IEnvironmentInfo _environment;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;
    private readonly string _appVersion;

    public HistoryRecorder(HistoryStore store, SettingsService settings, IEnvironmentInfo environment, IClock clock, IAppLogger logger, string appVersion)
    {
        _store = store;
        _settings = settings;
        _environment = environment;
        _clock = clock;
        _logger = logger;
        _appVersion = appVersion;
    }

    public HistoryStore Store => _store;

    /// <summary>Raised after an entry was recorded so an open history page can reload.</summary>
    public event EventHandler<HistoryEntry>? EntryAdded;

    public HistoryEntry Build(InvoiceAnalysis invoice, IReadOnlyList<PlannedAttachment> attachments,
                              ProcessingOutcome outcome, DeletionReport deletion, bool trialVersion = false)
    {
        // The checksum setting is read once, so every hash field in this entry follows the same
        // value. When it is off, SourceSha256, each attachment Sha256 and OutputSha256 are null.
        var hashes = _settings.Current.HistoryStoreChecksums;
        // A Success run whose deletion ended PartiallyDeleted or Failed becomes
        // SuccessWithWarnings. Cancelled stays Cancelled, and any other status becomes Failed.
        // Output size and hash are kept only on success. DeletionDetails is null when deletion was
        // NotEnabled. Duration is rounded to two decimals, so 3.14159 s is stored as 3.14.
        var entry = new HistoryEntry
        {
            Timestamp = _clock.Now,
            User = _environment.UserName,
            Machine = _environment.MachineName,
            AppVersion = _appVersion,

            SourceFileName = invoice.FileName,
            SourceDirectory = Path.GetDirectoryName(invoice.FilePath),
            SourceSha256 = hashes ? invoice.Sha256 : null,
            InvoiceNumber = invoice.Header.InvoiceNumber,
            DocumentFormat = invoice.FormatDisplayName,
            Attachments = attachments.Select(a => new HistoryAttachment
            {
                FileName = Path.GetFileName(a.Source.FilePath),
                EmbeddedFileName = a.FileName,
                Size = a.Source.Length,
                Sha256 = hashes ? a.Source.Sha256 : null,
            }).ToList(),
            TotalPdfBytes = attachments.Sum(a => a.Source.Length),
            OutputFileName = Path.GetFileName(outcome.OutputPath),
            OutputDirectory = Path.GetDirectoryName(outcome.OutputPath),
            OutputSize = outcome.IsSuccess ? outcome.OutputSize : null,
            OutputSha256 = hashes && outcome.IsSuccess ? outcome.OutputSha256 : null,

            Result = outcome.Status switch
            {
                ProcessingStatus.Success => deletion.Status is DeletionStatus.PartiallyDeleted or DeletionStatus.Failed
                    ? HistoryResult.SuccessWithWarnings : HistoryResult.Success,
                ProcessingStatus.SuccessWithWarnings => HistoryResult.SuccessWithWarnings,
                ProcessingStatus.Cancelled => HistoryResult.Cancelled,
                _ => HistoryResult.Failed,
            },
            ValidationSummary = outcome.Report?.ConformanceSummary,
            XmlStatus = outcome.Report?.XmlStatusText,
            SchemaStatus = outcome.Report?.SchemaStatusText,
            TrialVersion = trialVersion,
            Deletion = deletion.Status,
            DeletionDetails = deletion.Status == DeletionStatus.NotEnabled ? null : deletion.Summary,
            DurationSeconds = Math.Round(outcome.Duration.TotalSeconds, 2),
        };

        if (outcome.Error is { } error)
        {
            // The outcome's own error comes first in Errors, ahead of any failed validation
            // checks.
            entry.Errors.Add(error.Message);
        }

        if (outcome.Report is { } report)
        {
            // Each failed check is added as "Title: Summary". Checks in other states are left out.
            entry.Errors.AddRange(report.Checks.Where(c => c.Status == CheckStatus.Failed).Select(c => c.Title + ": " + c.Summary));
        }

        entry.Warnings.AddRange(outcome.Warnings);
        // Only files that are NotRecycled or Failed produce a warning. A NotFound file is not
        // reported.
        entry.Warnings.AddRange(deletion.Files.Where(f => f.Outcome is RecycleOutcome.NotRecycled or RecycleOutcome.Failed)
            .Select(f => "Nicht gelöscht: " + Path.GetFileName(f.Path) + " – " + f.Message));
        // Only Errors is deduplicated, keeping first-seen order. A message that arrives from both
        // the outcome error and a check appears once. Warnings are left as collected.
        entry.Errors = entry.Errors.Distinct().ToList();

        return entry;
    }

    /// <summary>Persists the entry if history is enabled. Failures are logged, never thrown.</summary>
    public bool Record(HistoryEntry entry)
    {
        // When history is disabled, the store is not touched and EntryAdded is not raised.
        if (!_settings.Current.HistoryEnabled)
        {
            return false;
        }

        try
        {
            _store.Append(entry);
            // The event fires only after the append succeeded, on the caller's thread.
            EntryAdded?.Invoke(this, entry);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are caught here. Any other
            // exception from Append or from an EntryAdded handler propagates.
            _logger.Error("Verlaufseintrag konnte nicht gespeichert werden.", ex);
            return false;
        }
    }

    /// <summary>Removes entries older than the configured retention period.</summary>
    public int ApplyRetention()
    {
        try
        {
            // Prune treats a retention of zero or less as "keep everything" and returns 0 in that
            // case.
            return _store.Prune(_settings.Current.HistoryRetentionDays, _clock.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Aufbewahrungsfrist des Verlaufs konnte nicht angewendet werden.", ex);
            // A failure returns 0, which callers cannot tell apart from "nothing was old enough to
            // remove".
            return 0;
        }
    }
}
