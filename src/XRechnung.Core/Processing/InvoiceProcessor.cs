/*
 * Builds a new invoice file that has extra attachments embedded, and saves it only after the
 * result passes its checks. ProcessAsync runs Preflight first and then streams the invoice and
 * attachments into a hidden temporary file in the destination folder. It then re-analyses that
 * file, verifies integrity against the sources and validates it against the schema, and combines
 * these results into one report. Only a report with no failures is committed to the output path,
 * and the committed file is read back and compared by SHA-256 hash. Every exit returns a
 * ProcessingOutcome instead of throwing, and the temporary file is deleted on any path that does
 * not commit it.
 */
using System.Diagnostics;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Core.Processing;

/// <summary>
/// Carries the analysed invoice, the planned attachments and the output settings; the size values
/// in Invoice and Attachments are compared with the files on disk again before any work starts.
/// </summary>
public sealed record ProcessingRequest
{
    public required InvoiceAnalysis Invoice { get; init; }

    /// <summary>
    /// Not required, unlike the other inputs; it is passed to the report builder unchanged.
    /// </summary>
    public SchemaValidationResult InputSchema { get; init; }

    public required IReadOnlyList<PlannedAttachment> Attachments { get; init; }

    public required string OutputPath { get; init; }

    /// <summary>
    /// Used twice: Preflight rejects an existing output file without it, and the committer receives
    /// it as well.
    /// </summary>
    public bool OverwriteConfirmed { get; init; }

    /// <summary>
    /// The default of long.MaxValue means both the estimated-size check and the exact-size check
    /// can never trigger.
    /// </summary>
    public long MaxOutputBytes { get; init; } = long.MaxValue;
}

public sealed record ProcessingProgress(ProcessingPhase Phase, double Fraction, string Message);

/// <summary>
/// A committer can be injected, for example for tests; without one a FileCommitter is created.
/// </summary>
public sealed class InvoiceProcessor(IFileCommitter committer = null)
{
    private readonly IFileCommitter _committer = committer ?? new FileCommitter();
    private readonly InvoiceAnalyzer _analyzer = new();
    private readonly AttachmentEmbedder _embedder = new();
    private readonly OutputVerifier _verifier = new();
    private readonly InvoiceSchemaValidator _schemaValidator = new();

    public async Task<ProcessingOutcome> ProcessAsync(
        ProcessingRequest request,
        IProgress<ProcessingProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // The path is made absolute once, so Preflight, the temporary-file location and the commit
        // all refer to the same file.
        string outputPath = Path.GetFullPath(request.OutputPath);
        string tempPath = null;
        List<string> warnings = [];

        try
        {
            // Phase 0: pre-flight checks, all before anything is changed on disk.
            Report(progress, ProcessingPhase.Preparing, 0.01, "Vorabprüfung …");
            Preflight(request, outputPath);

            // The temporary file is always on the destination drive, so no
            // cross-volume moves happen at the end.
            string destinationDirectory = Path.GetDirectoryName(outputPath);
            tempPath = TempFiles.CreateTempPathInDirectory(destinationDirectory);

            // The progress denominator is the total of all source sizes, in bytes.
            long totalWork = request.Invoice.FileSize
                             + request.Attachments.Sum(static a => a.Source.Length);
            // Maps embedded bytes onto the range 0.02–0.55. For example, with totalWork 4000 and
            // 2000 bytes written, the fraction is 0.02 + 0.53 × 0.5 = 0.285. Math.Max(1, …)
            // prevents a division by zero, and Math.Min caps the value at 0.55. Progress<T> posts
            // each report to the context it was created on.
            IProgress<long> embedProgress = new Progress<long>(bytes =>
                Report(
                    progress,
                    ProcessingPhase.Embedding,
                    0.02 + (0.53 * Math.Min(1.0, (double)bytes / Math.Max(1L, totalWork))),
                    "Anhänge werden eingebettet …"));

            // Phase 1: stream-copy the invoice and write the attachments.
            Report(progress, ProcessingPhase.Embedding, 0.02, "Anhänge werden eingebettet …");
            // The lambda captures this copy rather than tempPath, which is later reassigned to
            // null.
            string tempForEmbedding = tempPath;
            await Task.Run(
                    () =>
                    {
                        using FileStream destination = new(
                            tempForEmbedding, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
                        _embedder.Embed(
                            request.Invoice, request.Attachments, destination, embedProgress, cancellationToken);
                        // flushToDisk forces the OS buffers to the device before the file is read
                        // back and hashed.
                        destination.Flush(flushToDisk: true);
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            TempFiles.TryMarkHidden(tempPath);

            // Phase 2: the read-back tests of the output (before the real file exists).
            long outputSize = new FileInfo(tempPath).Length;
            // Checks the real size here; Preflight only compared an estimate against the same
            // limit.
            if (outputSize > request.MaxOutputBytes)
            {
                throw new XRechnungException(
                    "OUT-TOO-LARGE",
                    $"Die neue XRechnung wäre {ByteSize.Format(outputSize)} groß und überschreitet die eingestellte Höchstgröße von {ByteSize.Format(request.MaxOutputBytes)}.");
            }

            Report(progress, ProcessingPhase.VerifyingIntegrity, 0.58, "Rechnungsdaten und Anhänge werden geprüft …");
            string tempForChecks = tempPath;
            (InvoiceAnalysis outputAnalysis, IntegrityResult integrity) =
                await Task.Run(
                        () =>
                        {
                            // The analysis and the integrity check both read the temporary file,
                            // before anything exists at the output path.
                            InvoiceAnalysis analysis = _analyzer.Analyze(tempForChecks, cancellationToken);
                            IntegrityResult result = _verifier.Verify(
                                request.Invoice.FilePath,
                                tempForChecks,
                                request.Attachments,
                                cancellationToken);
                            return (analysis, result);
                        },
                        cancellationToken)
                    .ConfigureAwait(false);

            // The progress values 0.58, 0.76 and 0.94 mark the fixed steps that follow embedding.
            Report(progress, ProcessingPhase.ValidatingSchema, 0.76, "Schemaprüfung (XSD) …");
            SchemaValidationResult outputSchema = await Task.Run(
                    () => _schemaValidator.Validate(tempForChecks, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            // Combines the input and output results into one report; its HasFailures flag and its
            // Checks list decide whether anything is saved.
            ValidationReport report = ValidationReportBuilder.Build(new ValidationInputs
            {
                Input = request.Invoice,
                InputSchema = request.InputSchema,
                Output = outputAnalysis,
                Integrity = integrity,
                OutputSchema = outputSchema,
                Planned = request.Attachments,
            });

            // Phase 3: stop here if there are validation failures — the partially
            // written file is removed and the source files are not touched.
            if (report.HasFailures)
            {
                TempFiles.TryDelete(tempPath);
                // Clearing tempPath means the finally block receives null rather than the path
                // that was just deleted.
                tempPath = null;

                // Each failed check becomes one "Title: Summary" line, and these lines are shown
                // as the error details.
                string failures = string.Join(
                    Environment.NewLine,
                    report.Checks
                        .Where(static c => c.Status == CheckStatus.Failed)
                        .Select(static c => c.Title + ": " + c.Summary));
                return new ProcessingOutcome
                {
                    Status = ProcessingStatus.Failed,
                    OutputPath = outputPath,
                    Duration = stopwatch.Elapsed,
                    Report = report,
                    Integrity = integrity,
                    Error = new UserFacingError(
                        "Prüfung nicht bestanden",
                        "Die erzeugte XRechnung hat mindestens eine Prüfung nicht bestanden. Es wurde keine Datei gespeichert; die Quelldateien sind unverändert.",
                        failures,
                        "VALIDATION-FAILED"),
                };
            }

            // Phase 4: commit, then final read-back.
            Report(progress, ProcessingPhase.Saving, 0.94, "Datei wird gespeichert …");
            // The hash is taken before the commit, so the file that passed the checks can be
            // compared with the saved one.
            string tempHash = await FileHashing.ComputeSha256Async(tempPath, cancellationToken).ConfigureAwait(false);
            _committer.Commit(tempPath, outputPath, request.OverwriteConfirmed);
            // From here the finally block no longer receives the moved file's path, so it cannot
            // delete the committed output.
            tempPath = null; // now at the final output path

            // CancellationToken.None is used because the file is already committed, so the
            // read-back must finish rather than stop halfway.
            string finalHash = await FileHashing.ComputeSha256Async(outputPath, CancellationToken.None).ConfigureAwait(false);
            bool readBackVerified = FileHashing.HashEquals(finalHash, tempHash);
            if (!readBackVerified)
            {
                // The saved file is removed and the exception that follows is caught below, where
                // it becomes a Failed outcome.
                TempFiles.TryDelete(outputPath);
                throw new OutputVerificationException(
                    "OUT-READBACK",
                    "Die gespeicherte Datei stimmt nicht mit der geprüften Datei überein (Schreibfehler des Datenträgers?). Die Ausgabe wurde verworfen.");
            }

            // Warnings come only from checks with Warning status. Any warning turns the result
            // into SuccessWithWarnings.
            warnings.AddRange(report.Checks
                .Where(static c => c.Status == CheckStatus.Warning)
                .Select(static c => c.Title + ": " + c.Summary));

            Report(progress, ProcessingPhase.Completed, 1.0, "Fertig");
            // NewAttachmentCount counts only this request's attachments, while TotalEmbeddedCount
            // comes from the re-analysed output and so may include attachments that were already
            // there.
            return new ProcessingOutcome
            {
                Status = warnings.Count > 0 ? ProcessingStatus.SuccessWithWarnings : ProcessingStatus.Success,
                OutputPath = outputPath,
                OutputSize = outputSize,
                OutputSha256 = finalHash,
                NewAttachmentCount = request.Attachments.Count,
                TotalEmbeddedCount = outputAnalysis.EmbeddedAttachmentCount,
                Duration = stopwatch.Elapsed,
                Report = report,
                Integrity = integrity,
                ReadBackVerified = readBackVerified,
                Warnings = warnings,
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new ProcessingOutcome
            {
                Status = ProcessingStatus.Cancelled,
                OutputPath = outputPath,
                Duration = stopwatch.Elapsed,
                Error = FileErrorTranslator.Translate(new OperationCanceledException(), null, null),
            };
        }
        catch (Exception exception)
        {
            return new ProcessingOutcome
            {
                Status = ProcessingStatus.Failed,
                OutputPath = outputPath,
                Duration = stopwatch.Elapsed,
                Error = FileErrorTranslator.Translate(exception, outputPath, "XRechnung erstellen"),
            };
        }
        finally
        {
            // Receives the temporary path only when it was neither committed nor already deleted,
            // for example after an exception or a cancellation.
            TempFiles.TryDelete(tempPath);
        }
    }

    /// <summary>
    /// Synchronous pre-flight validation. Throws before anything on disk changes,
    /// and returns the estimated output size.
    /// </summary>
    internal static long Preflight(ProcessingRequest request, string outputPath)
    {
        InvoiceAnalysis invoice = request.Invoice;

        // The checks run from cheapest to most expensive; the first problem found throws and stops
        // the rest.
        if (!invoice.CanEmbed)
        {
            throw new InvoiceStructureException(
                "PRE-INVOICE",
                "Die geladene Rechnung kann nicht verarbeitet werden. Bitte die Hinweise der Eingangsprüfung beachten.");
        }

        if (request.Attachments.Count == 0)
        {
            throw new XRechnungException("PRE-NO-ATTACHMENTS", "Bitte mindestens eine PDF-Datei hinzufügen.");
        }

        // The file name must satisfy PathRules with the ".xml" extension.
        string nameProblem = PathRules.ValidateFileName(Path.GetFileName(outputPath), ".xml");
        if (nameProblem is not null)
        {
            throw new XRechnungException("PRE-OUTPUT-NAME", nameProblem);
        }

        string outputDirectory = Path.GetDirectoryName(outputPath);
        // An empty directory name, as for a root-only path, is rejected here as well.
        if (string.IsNullOrEmpty(outputDirectory) || !Directory.Exists(outputDirectory))
        {
            throw new XRechnungException(
                "PRE-OUTPUT-DIR",
                "Der gewählte Ausgabeordner existiert nicht oder ist nicht erreichbar.");
        }

        // The output file must never overwrite one of its own sources.
        if (PathRules.AreSamePath(outputPath, invoice.FilePath)
            || request.Attachments.Any(a => PathRules.AreSamePath(outputPath, a.Source.FilePath)))
        {
            throw new XRechnungException(
                "PRE-OUTPUT-IS-SOURCE",
                "Die Ausgabedatei darf nicht mit einer der Quelldateien übereinstimmen. Bitte einen anderen Dateinamen wählen.");
        }

        // Overwriting is refused unless confirmed; with confirmation an existing file is allowed
        // here and replaced later by the committer.
        if (File.Exists(outputPath) && !request.OverwriteConfirmed)
        {
            throw new XRechnungException(
                "PRE-OUTPUT-EXISTS",
                "Die Datei „" + Path.GetFileName(outputPath) + "“ existiert bereits. Sie wird nur nach ausdrücklicher Bestätigung ersetzt.");
        }

        // The input and attachments must still match what was analyzed.
        var invoiceInfo = new FileInfo(invoice.FilePath);
        if (!invoiceInfo.Exists)
        {
            throw new FileNotFoundException("Die XRechnung wurde nicht gefunden.", invoice.FilePath);
        }
        // A change is detected only by comparing the current length with the size recorded during
        // analysis.
        if (invoiceInfo.Length != invoice.FileSize)
        {
            throw new InvoiceStructureException(
                "PRE-INVOICE-CHANGED",
                "Die XRechnung „" + invoice.FileName + "“ wurde seit dem Laden verändert. Bitte die Rechnung neu laden.");
        }

        foreach (PlannedAttachment attachment in request.Attachments)
        {
            var info = new FileInfo(attachment.Source.FilePath);
            if (!info.Exists)
            {
                throw new FileNotFoundException("Die PDF-Datei „" + info.Name + "“ wurde nicht gefunden.", info.FullName);
            }
            // The same length comparison is made for each attachment against its recorded
            // Source.Length.
            if (info.Length != attachment.Source.Length)
            {
                throw new XRechnungException(
                    "PRE-PDF-CHANGED",
                    "Die PDF-Datei „" + info.Name + "“ wurde verändert, nachdem sie hinzugefügt wurde. Bitte entfernen und erneut hinzufügen.");
            }
        }

        // The estimate uses each attachment's length, file name and description, together with the
        // invoice size.
        long estimated = OutputSizeEstimator.EstimateOutputBytes(
            invoice.FileSize,
            request.Attachments.Select(a => (a.Source.Length, a.FileName, a.Description)));

        if (estimated > request.MaxOutputBytes)
        {
            throw new XRechnungException(
                "PRE-TOO-LARGE",
                $"Die neue XRechnung würde ca. {ByteSize.Format(estimated)} groß und damit die eingestellte Höchstgröße von {ByteSize.Format(request.MaxOutputBytes)} überschreiten. Bitte weniger oder kleinere Anhänge verwenden.");
        }

        long? available = DiskSpace.TryGetAvailableBytes(outputDirectory);
        // A null result means free space could not be determined, and the check is skipped.
        // Otherwise the estimate plus a 10 MiB margin must fit: for example, an estimate of 50 MiB
        // needs 60 MiB free, so 55 MiB free throws.
        if (available is { } bytes && bytes < estimated + DiskSpaceMargin)
        {
            throw new XRechnungException(
                "PRE-DISK-SPACE",
                $"Auf dem Ziellaufwerk sind nur {ByteSize.Format(bytes)} frei; benötigt werden ca. {ByteSize.Format(estimated + DiskSpaceMargin)}.");
        }

        return estimated;
    }

    private static void Report(
        IProgress<ProcessingProgress> progress,
        ProcessingPhase phase,
        double fraction,
        string message)
    {
        // A null progress sink is allowed; reports are then simply dropped.
        progress?.Report(new ProcessingProgress(phase, fraction, message));
    }

    /// <summary>
    /// Extra free space required on top of the estimate, equal to 10 MiB.
    /// </summary>
    private const long DiskSpaceMargin = 10L * 1024 * 1024;
}
