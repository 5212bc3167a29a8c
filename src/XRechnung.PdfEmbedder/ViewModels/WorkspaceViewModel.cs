/*
 * Drives a three-step workflow: load and check one XML invoice, collect PDF attachments, then pick
 * an output path and write a new invoice with the PDFs embedded. Invoice analysis and schema
 * validation run on background tasks, and a version counter discards results from loads that were
 * overtaken by a newer one. Attachments are inspected in parallel, rejected if they repeat a path
 * or content, and given unique names that avoid the invoice's existing document names. State
 * changes pass through UpdateEstimates, UpdateSteps and RefreshCommands so that derived
 * properties, step states and command availability stay in step with each other. CreateAsync
 * checks the license or trial, plans the attachments, resolves a clash with an existing output
 * file, optionally watermarks copies, runs InvoiceProcessor, then records history, may delete the
 * sources and stores a Result that locks navigation until a reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;
using XRechnung.Core.Pdf;
using XRechnung.Core.Processing;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;
using XRechnung.Licensing.LicenseVerification;
using XRechnung.PdfEmbedder;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Presentation;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>
/// Führt Auswahl, Prüfung, Anhänge, Zielpfad und Erstellung in einem verständlichen
/// dreistufigen Ablauf zusammen.
/// </summary>
public sealed class WorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// Standard file-dialog filter strings made of description|pattern pairs. The XML filter also
    /// offers all files, so any file can be picked and is then judged by the analyzer rather than
    /// by its extension.
    /// </summary>
    private const string XmlFilter = "XRechnung (*.xml)|*.xml|Alle Dateien (*.*)|*.*";
    private const string PdfFilter = "PDF-Dokumente (*.pdf)|*.pdf";

    /// <summary>
    /// Service bundle used throughout: settings, license, trial, dialogs, notifications, clipboard,
    /// file picker, shell, history, deletion and logging.
    /// </summary>
    private readonly WorkspaceDependencies _dependencies;
    /// <summary>
    /// Callback that switches the application page; used here only to open the license page.
    /// </summary>
    private readonly Action<AppPage> _navigate;
    /// <summary>
    /// Created once and reused for every load; each load calls it through Task.Run.
    /// </summary>
    private readonly InvoiceAnalyzer _analyzer = new();
    private readonly InvoiceSchemaValidator _schemaValidator = new();

    /// <summary>
    /// Changed only through the CurrentStep setter, so that entering step 3 always runs
    /// PrepareOutput and the step indicators refresh.
    /// </summary>
    private WorkspaceStep _currentStep = WorkspaceStep.SelectInvoice;

    // ---- Rechnung ----------------------------------------------------------
    private InvoiceLoadState _invoiceState;
    /// <summary>
    /// Null whenever no invoice is loaded; many guards (UseSourceFolder, PrepareOutput,
    /// UpdateEstimates, CreateAsync) test it.
    /// </summary>
    private InvoiceAnalysis? _invoice;
    /// <summary>
    /// Schema result of the loaded invoice; stays null when the invoice cannot be embedded, and is
    /// passed on to the processor as InputSchema.
    /// </summary>
    private SchemaValidationResult? _invoiceSchema;
    private InvoiceSummaryViewModel? _invoiceSummary;
    private UserFacingError? _invoiceError;
    private string? _loadingFileName;
    /// <summary>
    /// Incremented at the start of each load, on ChangeInvoice and on ResetWorkspace. An async load
    /// captures the value and drops its result if it changed meanwhile: load A takes 1, load B
    /// takes 2, and when A resumes it sees 1 ≠ 2 and returns without touching state.
    /// </summary>
    private int _loadVersion;
    private string _pathInput = string.Empty;

    // ---- Anhänge, Größe, Ausgabe ------------------------------------------
    private long _totalPdfBytes;
    /// <summary>
    /// Null while no invoice is loaded, which EstimatedOutputSizeText shows as a dash.
    /// </summary>
    private long? _estimatedOutputBytes;
    /// <summary>
    /// Set only when SizeError is null, so at most one of the two size messages is shown.
    /// </summary>
    private string? _sizeWarning;
    private string? _sizeError;
    private string? _outputDirectory;
    private string _outputFileName = string.Empty;
    private string? _outputFileNameError;
    private string? _outputExistsHint;
    /// <summary>
    /// Invoice path for which output folder and name were last suggested. While it matches,
    /// PrepareOutput keeps the user's edits; it is set back to null on every load, clear and reset
    /// so that the next visit to step 3 proposes fresh values.
    /// </summary>
    private string? _outputPreparedFor;

    // ---- Verarbeitung / Ergebnis ------------------------------------------
    private bool _isProcessing;
    private double _progressValue;
    private string _progressText = string.Empty;
    /// <summary>
    /// Exists only while ProcessAsync runs; it is disposed and nulled in CreateAsync's finally
    /// block, which is why CancelProcessing uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _processingCancellation;
    /// <summary>
    /// Non-null after a creation attempt; it blocks step navigation and CanCreate until Retry or a
    /// reset clears it.
    /// </summary>
    private ResultViewModel? _result;

    public WorkspaceViewModel(WorkspaceDependencies dependencies, Action<AppPage> navigate)
    {
        _dependencies = dependencies;
        _navigate = navigate;

        // Most commands are disabled while IsProcessing is true. Their CanExecute is only
        // re-queried when RefreshCommands or NotifyCanExecuteChanged runs, so any state that a
        // predicate reads must trigger one of those.
        BrowseInvoiceCommand = new AsyncRelayCommand(BrowseInvoiceAsync, () => !IsProcessing);
        // Needs non-blank text; the PathInput setter re-queries this command on every change.
        LoadFromPathCommand = new AsyncRelayCommand(LoadFromPathInputAsync,
            () => !IsProcessing && !string.IsNullOrWhiteSpace(PathInput));
        PasteCommand = new AsyncRelayCommand(PasteAsync, () => !IsProcessing);
        DropFilesCommand = new AsyncRelayCommand<IReadOnlyList<string>>(
            paths => HandleDroppedFilesAsync(paths ?? Array.Empty<string>()), _ => !IsProcessing);
        BrowsePdfsCommand = new AsyncRelayCommand(BrowsePdfsAsync, () => !IsProcessing);
        // Enabled only while the list has items.
        RemoveAllAttachmentsCommand = new RelayCommand(RemoveAllAttachments,
            () => !IsProcessing && Attachments.Count > 0);
        NextCommand = new RelayCommand(GoNext, CanGoNext);
        // Going back is blocked while a Result is shown, so a finished run can only be left
        // through Retry or NewInvoice.
        BackCommand = new RelayCommand(GoBack, () => !IsProcessing && CurrentStep > WorkspaceStep.SelectInvoice && Result == null);
        // The int parameter is cast straight to WorkspaceStep, so the step numbers 1–3 given to
        // StepItemViewModel must match the enum values used in CanEnterStep and UpdateSteps.
        GoToStepCommand = new RelayCommand<int>(step => GoToStep((WorkspaceStep)step), step => CanEnterStep((WorkspaceStep)step));
        ChangeInvoiceCommand = new RelayCommand(ChangeInvoice, () => !IsProcessing);
        BrowseOutputFolderCommand = new RelayCommand(BrowseOutputFolder, () => !IsProcessing);
        UseSourceFolderCommand = new RelayCommand(UseSourceFolder, () => !IsProcessing && Invoice != null);
        CreateCommand = new AsyncRelayCommand(CreateAsync, () => CanCreate);
        CancelCommand = new RelayCommand(CancelProcessing, () => IsProcessing);
        // Both result actions need a successful Result; the output file exists only then.
        OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder, () => Result is { IsSuccess: true });
        ShowOutputFileCommand = new RelayCommand(ShowOutputFile, () => Result is { IsSuccess: true });
        NewInvoiceCommand = new RelayCommand(ResetWorkspace, () => !IsProcessing);
        RetryCommand = new RelayCommand(Retry, () => !IsProcessing && Result is { IsSuccess: false });
        // No CanExecute predicate, so the license page can be opened at any time, even during
        // processing.
        OpenLicensePageCommand = new RelayCommand(() => _navigate(AppPage.License));

        // Created after all commands because each item receives GoToStepCommand; UpdateSteps
        // returns early while Steps is still null.
        Steps = new[]
        {
            new StepItemViewModel(1, "XRechnung auswählen", "XML-Datei laden und prüfen", GoToStepCommand),
            new StepItemViewModel(2, "PDF-Anhänge hinzufügen", "Rechnungsbegründende Unterlagen", GoToStepCommand),
            new StepItemViewModel(3, "Neue XRechnung erstellen", "Speichern und prüfen", GoToStepCommand) { IsLast = true }
        };

        // Any add, remove, move or clear of attachments recomputes estimates, counts, commands and
        // steps.
        Attachments.CollectionChanged += (_, _) => OnAttachmentsChanged();
        // Settings can change size limits, output behavior and the delete option, so estimates and
        // output validation are redone.
        _dependencies.Settings.Changed += (_, _) => OnSettingsChanged();
        // License and trial changes both only refresh the license-related display properties.
        _dependencies.License.StateChanged += (_, _) => OnLicenseChanged();
        _dependencies.Trial.Changed += (_, _) => OnLicenseChanged();
        // Sets the step indicators and their enabled flags for the empty workspace.
        UpdateSteps();
    }

    // ------------------------------ Befehle -------------------------------- //

    public AsyncRelayCommand BrowseInvoiceCommand { get; }
    public AsyncRelayCommand LoadFromPathCommand { get; }
    public AsyncRelayCommand PasteCommand { get; }
    public AsyncRelayCommand<IReadOnlyList<string>> DropFilesCommand { get; }
    public AsyncRelayCommand BrowsePdfsCommand { get; }
    public RelayCommand RemoveAllAttachmentsCommand { get; }
    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand<int> GoToStepCommand { get; }
    public RelayCommand ChangeInvoiceCommand { get; }
    public RelayCommand BrowseOutputFolderCommand { get; }
    public RelayCommand UseSourceFolderCommand { get; }
    public AsyncRelayCommand CreateCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand OpenOutputFolderCommand { get; }
    public RelayCommand ShowOutputFileCommand { get; }
    public RelayCommand NewInvoiceCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand OpenLicensePageCommand { get; }

    public IReadOnlyList<StepItemViewModel> Steps { get; }

    public WorkspaceStep CurrentStep
    {
        get => _currentStep;
        private set
        {
            // SetProperty returns false for an unchanged value, so the side effects below run only
            // on a real step change.
            if (SetProperty(ref _currentStep, value))
            {
                OnPropertiesChanged(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(CurrentStepNumber));
                // Entering step 3 fills in output folder and file name, or re-validates them if
                // they were prepared for this invoice already.
                if (value == WorkspaceStep.CreateInvoice) PrepareOutput();
                UpdateSteps();
            }
        }
    }

    /// <summary>
    /// Exposes the enum's numeric value for display; it relies on the same 1–3 numbering as the
    /// step items.
    /// </summary>
    public int CurrentStepNumber => (int)CurrentStep;
    public bool IsStep1 => CurrentStep == WorkspaceStep.SelectInvoice;
    public bool IsStep2 => CurrentStep == WorkspaceStep.AddAttachments;
    public bool IsStep3 => CurrentStep == WorkspaceStep.CreateInvoice;

    // ------------------------------ Schritt 1 ------------------------------ //

    public InvoiceLoadState InvoiceState
    {
        get => _invoiceState;
        private set
        {
            // Step availability and many command predicates read IsInvoiceLoaded, so a state
            // change must refresh commands and steps, not just the flags.
            if (SetProperty(ref _invoiceState, value))
            {
                OnPropertiesChanged(nameof(IsInvoiceEmpty), nameof(IsInvoiceLoading), nameof(IsInvoiceLoaded),
                    nameof(IsInvoiceFailed), nameof(ShowDropZone));
                RefreshCommands();
                UpdateSteps();
            }
        }
    }

    public bool IsInvoiceEmpty => InvoiceState == InvoiceLoadState.Empty;
    public bool IsInvoiceLoading => InvoiceState == InvoiceLoadState.Loading;
    public bool IsInvoiceLoaded => InvoiceState == InvoiceLoadState.Loaded;
    public bool IsInvoiceFailed => InvoiceState == InvoiceLoadState.Failed;
    /// <summary>
    /// The drop zone stays visible after a failed load so another file can be dropped right away.
    /// </summary>
    public bool ShowDropZone => InvoiceState is InvoiceLoadState.Empty or InvoiceLoadState.Failed;

    public InvoiceAnalysis? Invoice
    {
        get => _invoice;
        private set => SetProperty(ref _invoice, value);
    }

    /// <summary>Verständliche Zusammenfassung der geladenen Rechnung.</summary>
    public InvoiceSummaryViewModel? InvoiceSummary
    {
        get => _invoiceSummary;
        private set => SetProperty(ref _invoiceSummary, value);
    }

    public UserFacingError? InvoiceError
    {
        get => _invoiceError;
        private set
        {
            // HasInvoiceErrorDetails depends on the error, so it is raised together with it.
            if (SetProperty(ref _invoiceError, value)) OnPropertyChanged(nameof(HasInvoiceErrorDetails));
        }
    }

    /// <summary>
    /// True only when the error carries non-blank technical text.
    /// </summary>
    public bool HasInvoiceErrorDetails => !string.IsNullOrWhiteSpace(InvoiceError?.TechnicalDetails);

    /// <summary>Dateiname während des Ladevorgangs (Fortschrittsanzeige).</summary>
    public string? LoadingFileName
    {
        get => _loadingFileName;
        private set => SetProperty(ref _loadingFileName, value);
    }

    public ObservableCollection<CheckItemViewModel> ImportChecks { get; } = new();

    public ObservableCollection<IssueViewModel> InvoiceIssues { get; } = new();

    public ObservableCollection<ExistingDocumentViewModel> ExistingDocuments { get; } = new();

    /// <summary>
    /// Raised explicitly by LoadInvoiceAsync and ClearInvoice after the collection is filled or
    /// cleared, as the collection itself does not notify these properties.
    /// </summary>
    public bool HasExistingDocuments => ExistingDocuments.Count > 0;

    /// <summary>
    /// Example: with two references the text is the count with "Dokumente" plus the note that they
    /// stay unchanged; with none it reads "Keine Dokumente".
    /// </summary>
    public string ExistingDocumentsText => ExistingDocuments.Count == 0
        ? "Keine Dokumente"
        : Display.Count(ExistingDocuments.Count, "Dokument", "Dokumente") + " (bleiben unverändert)";

    public bool HasInvoiceIssues => InvoiceIssues.Count > 0;

    /// <summary>Pfad im Pfadfeld.</summary>
    public string PathInput
    {
        get => _pathInput;
        set
        {
            // The load command is enabled only for non-blank input, so its availability is
            // re-queried on every change.
            if (SetProperty(ref _pathInput, value)) LoadFromPathCommand.NotifyCanExecuteChanged();
        }
    }

    // ------------------------------ Schritt 2 ------------------------------ //

    public ObservableCollection<AttachmentItemViewModel> Attachments { get; } = new();

    /// <summary>
    /// These counts are recomputed by scanning the list on each read; OnAttachmentsChanged raises
    /// their change notifications together.
    /// </summary>
    public int ReadyAttachmentCount => Attachments.Count(a => a.IsReady);
    public int RejectedAttachmentCount => Attachments.Count(a => a.IsRejected);
    public bool HasAttachments => Attachments.Count > 0;
    public bool HasRejectedAttachments => RejectedAttachmentCount > 0;
    /// <summary>
    /// True while any item is still being inspected; step 3 and CanCreate wait until this is false.
    /// </summary>
    public bool IsCheckingAttachments => Attachments.Any(a => a.IsChecking);
    public string AttachmentCountText => Display.Count(ReadyAttachmentCount, "neuer Anhang", "neue Anhänge");

    public long TotalPdfBytes
    {
        get => _totalPdfBytes;
        // The formatted text is derived, so it is raised whenever the byte count changes.
        private set { if (SetProperty(ref _totalPdfBytes, value)) OnPropertyChanged(nameof(TotalPdfSizeText)); }
    }

    public string TotalPdfSizeText => ByteSize.Format(TotalPdfBytes);

    public long? EstimatedOutputBytes
    {
        get => _estimatedOutputBytes;
        private set { if (SetProperty(ref _estimatedOutputBytes, value)) OnPropertyChanged(nameof(EstimatedOutputSizeText)); }
    }

    /// <summary>
    /// Example: an estimate of some bytes shows as "≈ " plus the formatted size; a null estimate
    /// shows "–".
    /// </summary>
    public string EstimatedOutputSizeText =>
        EstimatedOutputBytes is { } bytes ? "≈ " + ByteSize.Format(bytes) : "–";

    /// <summary>Hinweis (nicht blockierend) bei großen XRechnung-Dateien.</summary>
    public string? SizeWarning
    {
        get => _sizeWarning;
        private set => SetProperty(ref _sizeWarning, value);
    }

    /// <summary>Blockierender Hinweis: die neue XRechnung wäre zu groß.</summary>
    public string? SizeError
    {
        get => _sizeError;
        private set => SetProperty(ref _sizeError, value);
    }

    // ------------------------------ Schritt 3 ------------------------------ //

    public string? OutputDirectory
    {
        get => _outputDirectory;
        // Each change re-validates the output path; PrepareOutput and ResetWorkspace write the
        // backing field directly to avoid running validation in between.
        set { if (SetProperty(ref _outputDirectory, value)) ValidateOutput(); }
    }

    public string OutputFileName
    {
        get => _outputFileName;
        // A null value is stored as an empty string, so OutputFileName is never null.
        set { if (SetProperty(ref _outputFileName, value ?? string.Empty)) ValidateOutput(); }
    }

    public string? OutputFileNameError
    {
        get => _outputFileNameError;
        private set => SetProperty(ref _outputFileNameError, value);
    }

    public string? OutputExistsHint
    {
        get => _outputExistsHint;
        private set => SetProperty(ref _outputExistsHint, value);
    }

    /// <summary>
    /// Without a folder only the bare name is shown.
    /// </summary>
    public string OutputFullPath => OutputDirectory is null ? OutputFileName : System.IO.Path.Combine(OutputDirectory, OutputFileName);

    /// <summary>
    /// Read from current settings on each access; OnSettingsChanged raises it.
    /// </summary>
    public bool DeleteSourcesEnabled => _dependencies.Settings.Current.DeleteSourcesAfterSuccess;

    public bool LicenseAllowsProcessing => _dependencies.License.State.AllowsProcessing;
    /// <summary>
    /// Empty while processing is allowed; otherwise it combines the license title and message with
    /// the note about used-up trial creations.
    /// </summary>
    public string LicenseHint => _dependencies.License.State.AllowsProcessing
        ? string.Empty
        : $"{_dependencies.License.State.Title}: {_dependencies.License.State.Message} Die {3} Erstellungen der Testversion sind verbraucht.";

    /// <summary>
    /// Three states follow: licensed (both flags false), unlicensed with trial left (IsTrialMode),
    /// and unlicensed without trial (IsBlockedWithoutLicense).
    /// </summary>
    public bool IsTrialMode => !_dependencies.License.State.AllowsProcessing && _dependencies.Trial.IsAvailable;
    public bool IsBlockedWithoutLicense => !_dependencies.License.State.AllowsProcessing && !_dependencies.Trial.IsAvailable;

    public string TrialHint =>
        "Ohne gültige Lizenz arbeitet das Programm als Testversion (" + _dependencies.Trial.RemainingText + "). " +
        "Jede Seite der eingebetteten PDF-Dateien erhält ein deutlich sichtbares Wasserzeichen „TESTVERSION“; Ihre Original-PDF-Dateien bleiben unverändert.";

    /// <summary>
    /// The license is not part of this gate; CreateAsync checks it and asks about the trial. Output
    /// conditions rely on ValidateOutput having set OutputFileNameError for the current folder and
    /// name.
    /// </summary>
    public bool CanCreate =>
        !IsProcessing && Result == null && IsInvoiceLoaded && ReadyAttachmentCount > 0 && !IsCheckingAttachments &&
        SizeError == null && OutputFileNameError == null && !string.IsNullOrWhiteSpace(OutputDirectory) &&
        !string.IsNullOrWhiteSpace(OutputFileName);

    // ------------------------- Verarbeitung / Ergebnis --------------------- //

    public bool IsProcessing
    {
        get => _isProcessing;
        // Almost every command depends on this flag, so all of them are re-queried.
        private set { if (SetProperty(ref _isProcessing, value)) RefreshCommands(); }
    }

    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    public ResultViewModel? Result
    {
        get => _result;
        private set
        {
            if (SetProperty(ref _result, value))
            {
                // A new or cleared result changes HasResult, the result commands, navigation and
                // the completion state of step 3.
                OnPropertyChanged(nameof(HasResult));
                RefreshCommands();
                UpdateSteps();
            }
        }
    }

    public bool HasResult => Result != null;

    // ---------------------- Schritt 1: Rechnung laden ---------------------- //

    private async Task BrowseInvoiceAsync()
    {
        // The dialog opens in the last invoice folder if remembering is on and that folder still
        // exists; a null path means the user cancelled.
        string? path = _dependencies.FilePicker.OpenFile(new FilePickerOptions(
            "XRechnung auswählen", XmlFilter, InitialDirectory(_dependencies.Settings.Current.LastInvoiceDirectory)));
        if (path == null) return;
        // A finished run is reset first, so loading a new invoice starts a fresh workspace.
        await StartFreshIfCompletedAsync();
        await LoadInvoiceAsync(path);
    }

    private async Task LoadFromPathInputAsync()
    {
        // Returns null with a message in error when the typed text is not a usable path.
        string? normalized = PathRules.TryNormalizeInputPath(PathInput, out string? error);
        if (normalized == null)
        {
            // The typed text itself is passed as the path and fileExists is false, so only a
            // failed "Datei gefunden" check is shown.
            SetInvoiceFailure(new UserFacingError("Ungültiger Pfad", error ?? "Der Pfad ist ungültig.", null, "PATH-INVALID"), PathInput, false);
            return;
        }

        // Ein PDF-Pfad wird als PDF-Anhang verstanden (Drag-and-drop-Verhalten).
        if (normalized.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // HandleDroppedFilesAsync does its own reset of a finished run, so no reset is needed
            // here.
            await HandleDroppedFilesAsync(new[] { normalized });
            return;
        }

        await StartFreshIfCompletedAsync();
        await LoadInvoiceAsync(normalized);
    }

    /// <summary>
    /// Fügt Dateipfade aus der Zwischenablage wie Drag-and-drop ein (Datei- oder Pfadliste).
    /// </summary>
    private async Task PasteAsync()
    {
        // A copied file list takes precedence over text; it is routed like a drop, so XML, PDF and
        // license files are sorted there.
        IReadOnlyList<string> paths = _dependencies.Clipboard.TryGetFileDropList();
        if (paths.Count > 0)
        {
            await HandleDroppedFilesAsync(paths);
            return;
        }

        string? text = _dependencies.Clipboard.TryGetText()?.Trim();
        // Only a single non-empty line is accepted as a path; multi-line text produces a warning
        // and nothing else.
        if (string.IsNullOrWhiteSpace(text) || text.Contains('\n'))
        {
            _dependencies.Notifications.Notify("Die Zwischenablage enthält keinen Dateipfad.", NotificationKind.Warning);
            return;
        }
        // The text goes into the path field first, so the user sees what was tried even if loading
        // fails.
        PathInput = text;
        await LoadFromPathInputAsync();
    }

    /// <summary>
    /// Verteilt per Drag-and-drop angenommene Dateien: XML → Rechnung, PDF → Anhänge.
    /// Ungültige Dateitypen werden sichtbar ignoriert.
    /// </summary>
    public async Task HandleDroppedFilesAsync(IReadOnlyList<string> paths)
    {
        // Drops are ignored during processing, in addition to the command predicate, because this
        // method is public and can be called directly.
        if (IsProcessing || paths.Count == 0) return;

        var xmlFiles = new List<string>();
        var pdfFiles = new List<string>();
        var licenseFiles = new List<string>();
        var ignored = new List<string>();
        foreach (string raw in paths)
        {
            // Surrounding whitespace and double quotes are removed, so a pasted "\"rechnung.xml\""
            // becomes rechnung.xml before the extension tests.
            string path = raw.Trim().Trim('"');
            // Folders are tested first, so a folder whose name ends in .xml or .pdf is listed as
            // ignored rather than loaded.
            if (Directory.Exists(path))
            {
                ignored.Add(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)) + " (Ordner)");
            }
            else if (path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) xmlFiles.Add(path);
            else if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) pdfFiles.Add(path);
            else if (_dependencies.ImportLicenseFile != null && path.EndsWith(".xrpelic", StringComparison.OrdinalIgnoreCase)) licenseFiles.Add(path);
            else ignored.Add(Path.GetFileName(path));
        }

        if (ignored.Count > 0)
        {
            _dependencies.Notifications.Notify(
                $"Nicht unterstützt und ignoriert: {string.Join(", ", ignored)}. Erlaubt sind eine XML-Rechnung, PDF-Dateien und eine Lizenzdatei (.xrpelic).",
                NotificationKind.Warning);
        }

        if (licenseFiles.Count > 0)
        {
            // Only the first license file is imported; with several, the user is told which one.
            if (licenseFiles.Count > 1)
            {
                _dependencies.Notifications.Notify($"Es wird genau eine Lizenzdatei importiert – „{Path.GetFileName(licenseFiles[0])}“.", NotificationKind.Warning);
            }
            _dependencies.ImportLicenseFile!(licenseFiles[0]);
        }

        // Returning before the reset means that dropping only a license file or unsupported files
        // leaves a shown result untouched.
        if (xmlFiles.Count + pdfFiles.Count == 0) return;

        await StartFreshIfCompletedAsync();
        // Only the first XML file is loaded; with several, a warning names the one used.
        if (xmlFiles.Count > 1)
        {
            _dependencies.Notifications.Notify($"Es wird immer genau eine XRechnung verarbeitet – „{Path.GetFileName(xmlFiles[0])}“ wird geladen.", NotificationKind.Warning);
        }
        // The invoice load is awaited before the PDFs are added, so IsInvoiceLoaded below reflects
        // this drop's invoice.
        if (xmlFiles.Count > 0) await LoadInvoiceAsync(xmlFiles[0]);
        if (pdfFiles.Count > 0)
        {
            await AddPdfsAsync(pdfFiles);
            // After a successful load the view moves to step 2; with no invoice at all the PDFs
            // stay listed with a hint, and after a failed load nothing more is said.
            if (IsInvoiceLoaded) CurrentStep = WorkspaceStep.AddAttachments;
            else if (InvoiceState == InvoiceLoadState.Empty)
                _dependencies.Notifications.Notify("PDF-Dateien vorgemerkt – bitte jetzt die XRechnung auswählen.", NotificationKind.Info);
        }
    }

    public async Task LoadInvoiceAsync(string path)
    {
        string fullPath;
        // The version is taken before the path is checked, so even an invalid path invalidates any
        // load still running.
        int version = ++_loadVersion;
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            SetInvoiceFailure(new UserFacingError("Ungültiger Pfad", "Der Dateipfad ist ungültig.", ex.Message, "PATH-INVALID"), path, false);
            return;
        }

        // Earlier results are cleared and the loading state is shown before any I/O; the step
        // returns to 1 because the old invoice is gone.
        ClearInvoice();
        LoadingFileName = Path.GetFileName(fullPath);
        InvoiceState = InvoiceLoadState.Loading;
        CurrentStep = WorkspaceStep.SelectInvoice;

        // A missing file fails early with fileExists false; the analyzer is never called.
        if (!File.Exists(fullPath))
        {
            SetInvoiceFailure(new UserFacingError("Datei nicht gefunden",
                $"Die Datei „{Path.GetFileName(fullPath)}“ wurde nicht gefunden.", fullPath, "FILE-NOT-FOUND"), fullPath, false);
            return;
        }

        SchemaValidationResult? schema = null;
        InvoiceAnalysis analysis;
        try
        {
            // Analysis runs on the thread pool; ConfigureAwait(true) resumes on the captured
            // context so the property updates below happen there. Schema validation runs only for
            // embeddable invoices, so schema stays null otherwise.
            analysis = await Task.Run(() => _analyzer.Analyze(fullPath)).ConfigureAwait(true);
            if (analysis.CanEmbed) schema = await Task.Run(() => _schemaValidator.Validate(fullPath)).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or XRechnungException)
        {
            // A load that was overtaken drops its error silently so it cannot overwrite the newer
            // load's state.
            if (version != _loadVersion) return;
            _dependencies.Logger.Warning("XRechnung konnte nicht gelesen werden: " + Path.GetFileName(fullPath), ex);
            // The file was found above, so fileExists is true and the readable check shows the
            // translated error.
            SetInvoiceFailure(FileErrorTranslator.Translate(ex, fullPath, "XRechnung lesen"), fullPath, true);
            return;
        }

        // The same stale-load check for the success path.
        if (version != _loadVersion) return; // inzwischen wurde eine andere Datei geladen

        // The folder is remembered only for files that were read successfully.
        RememberDirectory(fullPath, (s, dir) => s.LastInvoiceDirectory = dir);
        PathInput = fullPath;
        Invoice = analysis;
        _invoiceSchema = schema;
        // A new invoice needs fresh output suggestions when step 3 is entered.
        _outputPreparedFor = null;

        // Prüfergebnisse getrennt aufbereiten.
        foreach (CheckItemViewModel check in BuildImportChecks(analysis, schema))
        {
            ImportChecks.Add(check);
        }
        // Analyzer issues and attachment-rule issues are listed together; STRUCT- issues are left
        // out because BuildImportChecks already reports them in the structure check.
        foreach (Issue issue in analysis.Issues.Concat(AttachmentRules.Check(analysis)).Where(i => !i.Code.StartsWith("STRUCT-", StringComparison.Ordinal)))
        {
            InvoiceIssues.Add(new IssueViewModel(issue));
        }
        foreach (DocumentReferenceInfo reference in analysis.DocumentReferences)
        {
            ExistingDocuments.Add(new ExistingDocumentViewModel(reference));
        }
        OnPropertiesChanged(nameof(HasExistingDocuments), nameof(ExistingDocumentsText), nameof(HasInvoiceIssues));

        // A non-embeddable invoice still shows its checks and issues; a summary is shown only if
        // the XML is well-formed and a syntax was detected.
        if (!analysis.CanEmbed)
        {
            Issue? error = analysis.Issues.FirstOrDefault(i => i.Severity == IssueSeverity.Error);
            InvoiceSummary = analysis.Syntax is not null && analysis.IsWellFormed ? new InvoiceSummaryViewModel(analysis) : null;
            // The first error gives message and code; the details list every issue as "[code]
            // message – details", omitting the dash part when details are null.
            InvoiceError = new UserFacingError("Rechnung kann nicht verarbeitet werden",
                error?.Message ?? "Die Datei ist keine verarbeitbare XRechnung.",
                string.Join(Environment.NewLine, analysis.Issues.Select(i => $"[{i.Code}] {i.Message}{(i.Details == null ? string.Empty : " – " + i.Details)}")),
                error?.Code ?? "INVOICE-INVALID");
            InvoiceState = InvoiceLoadState.Failed;
            return;
        }

        // From here on the invoice is usable: the state becomes Loaded, which enables step 2.
        InvoiceSummary = new InvoiceSummaryViewModel(analysis);
        InvoiceState = InvoiceLoadState.Loaded;
        // Existing document names of this invoice are now reserved, so attachment names are
        // recomputed; estimates are redone because the invoice size is now known.
        NormalizeAttachmentNames();
        UpdateEstimates();

        _dependencies.Logger.Info($"XRechnung geladen: {analysis.FileName} ({analysis.FormatDisplayName}, {analysis.Specification.DisplayName}).");
    }

    /// <summary>
    /// With fileExists false only a failed "Datei gefunden" item is shown; with true, "found"
    /// succeeds and "Datei lesbar" fails, both using the error message.
    /// </summary>
    private void SetInvoiceFailure(UserFacingError error, string path, bool fileExists)
    {
        // Clearing first removes any partial results of the previous invoice before the failure
        // items are added.
        ClearInvoice();
        ImportChecks.Add(fileExists
            ? new CheckItemViewModel("Datei gefunden", StatusKind.Success, path)
            : new CheckItemViewModel("Datei gefunden", StatusKind.Error, error.Message));
        if (fileExists) ImportChecks.Add(new CheckItemViewModel("Datei lesbar", StatusKind.Error, error.Message));
        InvoiceError = error;
        InvoiceState = InvoiceLoadState.Failed;
    }

    /// <summary>
    /// Resets invoice-related state but not the attachments and not InvoiceState; callers set the
    /// state afterwards. PDFs therefore survive a change of invoice.
    /// </summary>
    private void ClearInvoice()
    {
        Invoice = null;
        _invoiceSchema = null;
        InvoiceSummary = null;
        InvoiceError = null;
        LoadingFileName = null;
        ImportChecks.Clear();
        InvoiceIssues.Clear();
        ExistingDocuments.Clear();
        _outputPreparedFor = null;
        // Collections do not notify these derived properties, so they are raised here after
        // clearing.
        OnPropertiesChanged(nameof(HasExistingDocuments), nameof(ExistingDocumentsText), nameof(HasInvoiceIssues));
        UpdateEstimates();
    }

    /// <summary>Baut die Prüfergebnisliste aus Analyse und Schemavalidierung (testbar).</summary>
    internal static IReadOnlyList<CheckItemViewModel> BuildImportChecks(InvoiceAnalysis analysis, SchemaValidationResult? schema)
    {
        var checks = new List<CheckItemViewModel>
        {
            new("Datei gefunden", StatusKind.Success, analysis.FilePath, null),
            new("Datei lesbar", StatusKind.Success, ByteSize.Format(analysis.FileSize) + " gelesen · SHA-256 " + analysis.Sha256[..16] + "…", null),
        };

        // The first XML- error supplies the message of a failed well-formedness check, with a
        // generic text as fallback.
        Issue? xmlIssue = analysis.Issues.FirstOrDefault(i => i.Code.StartsWith("XML-", StringComparison.Ordinal) && i.Severity == IssueSeverity.Error);
        checks.Add(analysis.IsWellFormed
            ? new CheckItemViewModel("Wohlgeformtes XML", StatusKind.Success, "Die Datei ist gültiges, wohlgeformtes XML (ohne DTD, sicher eingelesen).")
            : new CheckItemViewModel("Wohlgeformtes XML", StatusKind.Error, xmlIssue?.Message ?? "Die Datei ist kein wohlgeformtes XML."));
        if (!analysis.IsWellFormed) return checks;

        // UBL invoices, UBL credit notes and CII are supported; any other format gets an error
        // item with its display name.
        checks.Add(analysis.Format is DocumentFormat.UblInvoice or DocumentFormat.UblCreditNote or DocumentFormat.Cii
            ? new CheckItemViewModel("Rechnungsformat unterstützt", StatusKind.Success, analysis.FormatDisplayName)
            : new CheckItemViewModel("Rechnungsformat unterstützt", StatusKind.Error, analysis.FormatDisplayName));

        // Without a detected syntax the format cannot be XRechnung, so the remaining checks are
        // skipped.
        if (analysis.Syntax is not InvoiceSyntax syntax) return checks;

        string syntaxShort = syntax == InvoiceSyntax.Cii ? "CII" : "UBL";
        string specificationTitle = syntaxShort + "-XRechnung erkannt";
        // The patterns are tried in order: a supported XRechnung version succeeds, any other
        // XRechnung version warns, Peppol BIS or other EN 16931 specs are informational, a missing
        // BT-24 warns, and anything else warns with the raw identifier.
        checks.Add(analysis.Specification switch
        {
            { IsXRechnung: true, IsSupportedXRechnungVersion: true } s => new CheckItemViewModel(specificationTitle, StatusKind.Success, $"{s.DisplayName} ({s.CustomizationId})"),
            { IsXRechnung: true } s => new CheckItemViewModel(specificationTitle, StatusKind.Warning, $"{s.DisplayName} ({s.CustomizationId})"),
            { Family: SpecificationFamily.PeppolBis or SpecificationFamily.En16931Other } s => new CheckItemViewModel(specificationTitle, StatusKind.Information, $"{s.DisplayName} – keine XRechnung, aber EN-16931-konforme {syntaxShort}-Rechnung."),
            { Family: SpecificationFamily.Missing } => new CheckItemViewModel(specificationTitle, StatusKind.Warning, "Keine Spezifikationskennung (BT-24) vorhanden."),
            var other => new CheckItemViewModel(specificationTitle, StatusKind.Warning, "Unbekannte Kennung: " + other.CustomizationId),
        });

        string schemaTitle = syntax == InvoiceSyntax.Cii ? "CII-Schema (XSD)" : "UBL-Schema (XSD)";
        // Missing mandatory parts (STRUCT-) and ATT-BASE64 issues count as structure errors; the
        // first message is shown and all of them are listed as details.
        List<Issue> structure = analysis.Issues.Where(i => i.Code.StartsWith("STRUCT-", StringComparison.Ordinal) || i.Code == "ATT-BASE64").ToList();
        checks.Add(structure.Count == 0
            ? new CheckItemViewModel("Rechnungsstruktur vorhanden", StatusKind.Success, $"Pflichtangaben vorhanden, Reihenfolge entspricht dem {syntaxShort}-Schema.")
            : new CheckItemViewModel("Rechnungsstruktur vorhanden", StatusKind.Error, structure[0].Message, structure.Select(s => s.Message).ToList()));

        // No schema item appears when validation did not run, which happens for non-embeddable
        // invoices.
        if (schema is not null)
        {
            // A schema-invalid input only warns, because embedding leaves existing deviations
            // unchanged. The details start with the fatal error if any and drop empty strings: no
            // fatal error and two errors give two lines.
            checks.Add(schema.IsValid
                ? new CheckItemViewModel(schemaTitle, StatusKind.Success, syntax == InvoiceSyntax.Cii ? "Gültig gegen das offizielle UN/CEFACT-CII-Schema D16B." : "Gültig gegen das offizielle UBL-2.1-Schema.")
                : new CheckItemViewModel(schemaTitle, StatusKind.Warning,
                    $"Die Ausgangsrechnung ist nicht vollständig schemakonform ({schema.TotalErrorCount} Meldung(en)). " +
                    "Anhänge können eingebettet werden; die bestehenden Abweichungen bleiben unverändert.",
                    schema.Errors.Select(e => e.ToString()).Prepend(schema.FatalError ?? string.Empty).Where(s => s.Length > 0).ToList()));
        }

        int embeddedCount = analysis.EmbeddedAttachmentCount;
        // References minus embedded ones gives the referenced-only count. Example: three
        // references with two embedded give counts of 2 embedded and 1 further reference.
        int referencedCount = analysis.DocumentReferences.Count - embeddedCount;
        string documentsState = embeddedCount == 0 && referencedCount == 0
            ? "Keine eingebetteten Dokumente vorhanden."
            : Display.Count(embeddedCount, "eingebettetes Dokument", "eingebettete Dokumente") +
              (referencedCount > 0 ? ", " + Display.Count(referencedCount, "weitere Dokumentreferenz", "weitere Dokumentreferenzen") : string.Empty) +
              " – bleiben unverändert erhalten.";
        checks.Add(new CheckItemViewModel("Vorhandene Dokumente", StatusKind.Information, documentsState));
        return checks;
    }

    // ---------------------- Schritt 2: PDF-Anhänge ------------------------- //

    private async Task BrowsePdfsAsync()
    {
        // A cancelled dialog returns an empty list, which ends the method.
        IReadOnlyList<string> files = _dependencies.FilePicker.OpenFiles(new FilePickerOptions(
            "PDF-Anhänge auswählen", PdfFilter, InitialDirectory(_dependencies.Settings.Current.LastPdfDirectory)));
        if (files.Count == 0) return;
        await StartFreshIfCompletedAsync();
        await AddPdfsAsync(files);
    }

    /// <summary>
    /// Works in three phases: add items at once with path checks, inspect all new files in
    /// parallel, then apply results in list order and reject content duplicates.
    /// </summary>
    public async Task AddPdfsAsync(IReadOnlyList<string> paths)
    {
        var added = new List<AttachmentItemViewModel>();
        foreach (string raw in paths)
        {
            string path;
            // Paths that cannot be resolved are reported and skipped; the other files of the batch
            // still proceed.
            try { path = Path.GetFullPath(raw); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                _dependencies.Notifications.Notify("Ungültiger Pfad: " + raw, NotificationKind.Warning);
                continue;
            }

            // The path check compares against every listed item, including rejected ones.
            if (Attachments.Any(a => PathRules.AreSamePath(a.SourcePath, path)))
            {
                _dependencies.Notifications.Notify($"„{Path.GetFileName(path)}“ ist bereits in der Liste.", NotificationKind.Info);
                continue;
            }

            var item = new AttachmentItemViewModel(path, RemoveAttachment, MoveAttachment);
            // An item's status can change later, so each change recomputes counts, estimates and
            // commands.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AttachmentItemViewModel.Status)) OnAttachmentsChanged();
            };
            Attachments.Add(item);
            added.Add(item);
        }

        if (added.Count == 0) return;
        // The folder of the first added file is remembered for the next PDF dialog.
        RememberDirectory(added[0].SourcePath, (s, dir) => s.LastPdfDirectory = dir);

        // Prüfung jeder PDF-Datei (eher I/O-gebunden, daher parallel).
        long max = ByteSize.FromMegabytes(_dependencies.Settings.Current.MaxAttachmentSizeMb);
        // Task.WhenAll returns results in the order of its inputs, so results[i] belongs to
        // added[i].
        PdfInspectionResult[] results = await Task.WhenAll(added.Select(item => PdfInspector.InspectAsync(item.SourcePath, max))).ConfigureAwait(true);

        for (int i = 0; i < added.Count; i++)
        {
            // An item removed while inspection ran is skipped instead of being updated.
            if (!Attachments.Contains(added[i])) continue;
            added[i].ApplyInspection(results[i]);

            if (results[i].IsAccepted)
            {
                // Only already ready items are compared, so within one batch the earlier file
                // wins. Example: two identical files in one batch: the first becomes ready in this
                // loop, the second finds it and is rejected.
                AttachmentItemViewModel? existing = Attachments.FirstOrDefault(a =>
                    a != added[i] && a.IsReady && FileHashing.HashEquals(a.Source!.Sha256, results[i].Sha256));
                if (existing != null) added[i].Reject($"Diese PDF-Datei ist inhaltsgleich bereits enthalten („{existing.OriginalFileName}“).");
            }
        }

        // Names are assigned after inspection because rejected items get no name and reserve none.
        NormalizeAttachmentNames();
        OnAttachmentsChanged();

        int rejected = added.Count(a => a.IsRejected);
        if (rejected > 0)
            _dependencies.Notifications.Notify(Display.Count(rejected, "Datei wurde", "Dateien wurden") + " abgelehnt – Details in der Liste.", NotificationKind.Warning);
    }

    /// <summary>
    /// Removal raises CollectionChanged, which updates counts; names are recomputed so a freed name
    /// can go back to another item.
    /// </summary>
    private void RemoveAttachment(AttachmentItemViewModel item)
    {
        if (IsProcessing) return;
        Attachments.Remove(item);
        NormalizeAttachmentNames();
    }

    /// <summary>
    /// Out-of-range moves are ignored: moving the first item with delta -1 gives target -1 and does
    /// nothing.
    /// </summary>
    private void MoveAttachment(AttachmentItemViewModel item, int delta)
    {
        int index = Attachments.IndexOf(item);
        int target = index + delta;
        if (IsProcessing || index < 0 || target < 0 || target >= Attachments.Count) return;
        Attachments.Move(index, target);
        NormalizeAttachmentNames();
    }

    /// <summary>
    /// A confirmation is asked only for three or more attachments; fewer are removed at once.
    /// </summary>
    private void RemoveAllAttachments()
    {
        if (Attachments.Count >= 3)
        {
            if (!_dependencies.Dialogs.Confirm("Alle Anhänge entfernen?",
                    $"Alle {Attachments.Count} hinzugefügten PDF-Dateien werden aus der Liste entfernt. " +
                    "Die Dateien selbst bleiben unverändert.", "Alle entfernen", "Abbrechen")) return;
        }

        // Clear raises CollectionChanged, so estimates, counts and steps update through
        // OnAttachmentsChanged.
        Attachments.Clear();
        _dependencies.Notifications.Notify("Alle neuen Anhänge wurden aus der Liste entfernt.", NotificationKind.Info);
    }

    /// <summary>Vergibt Positionen und stellt eindeutige, gültige Dateinamen her.</summary>
    private void NormalizeAttachmentNames()
    {
        // Names are compared case-insensitively; file names of documents already in the invoice
        // are reserved first so new attachments cannot reuse them.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (Invoice != null)
        {
            foreach (DocumentReferenceInfo reference in Invoice.DocumentReferences.Where(r => r.FileName != null))
            {
                taken.Add(reference.FileName!);
            }
        }

        // Position and move flags are set for every item, including rejected ones, so the list
        // order stays consistent.
        for (int i = 0; i < Attachments.Count; i++)
        {
            AttachmentItemViewModel item = Attachments[i];
            item.Position = i + 1;
            item.CanMoveUp = i > 0;
            item.CanMoveDown = i < Attachments.Count - 1;
            if (item.IsRejected) continue;

            // Each name is derived afresh from the source path and made unique against names
            // already taken. Example: two files with the same name from different folders: the
            // first keeps it, the second gets a variant chosen by MakeUnique.
            string name = AttachmentFileNames.MakeUnique(AttachmentFileNames.FromSourcePath(item.SourcePath), taken);
            string? problem = AttachmentFileNames.Validate(name);
            // A name that fails validation rejects the item instead of being embedded under an
            // unsuitable name.
            if (problem != null)
            {
                item.Reject("Der Dateiname ist für die Einbettung ungeeignet: " + problem);
                continue;
            }
            item.FileName = name;
            // Only accepted names are reserved, so later items are checked against them.
            taken.Add(name);
        }
    }

    /// <summary>
    /// Central refresh after any attachment change: estimates first, since CanCreate reads
    /// SizeError.
    /// </summary>
    private void OnAttachmentsChanged()
    {
        UpdateEstimates();
        OnPropertiesChanged(nameof(ReadyAttachmentCount), nameof(RejectedAttachmentCount), nameof(HasAttachments),
            nameof(HasRejectedAttachments), nameof(IsCheckingAttachments), nameof(AttachmentCountText));
        RefreshCommands();
        UpdateSteps();
    }

    // ------------------------- Größenschätzung ----------------------------- //

    private void UpdateEstimates()
    {
        // Only ready attachments count toward size; rejected and still-checking files are left
        // out.
        var ready = Attachments.Where(a => a.IsReady).ToList();
        TotalPdfBytes = ready.Sum(a => a.Size);

        // No estimate without an invoice; ready items have names from NormalizeAttachmentNames,
        // hence the null-forgiving FileName.
        EstimatedOutputBytes = Invoice is null
            ? null
            : OutputSizeEstimator.EstimateOutputBytes(Invoice.FileSize,
                ready.Select(a => (a.Size, a.FileName!, a.Description)));

        AppSettings settings = _dependencies.Settings.Current;
        long max = ByteSize.FromMegabytes(settings.MaxOutputSizeMb);
        long warnThreshold = ByteSize.FromMegabytes(settings.SizeWarningMb);

        // Blocks creation when the estimate exceeds the configured maximum. Example:
        // MaxOutputSizeMb 20 and an estimate of 25 MB give the error.
        SizeError = EstimatedOutputBytes is { } est && est > max
            ? $"Die neue XRechnung würde ca. {ByteSize.Format(EstimatedOutputBytes.Value)} groß und damit die eingestellte Höchstgröße von {ByteSize.Format(max)} überschreiten."
            : null;
        // A SizeWarningMb of 0 disables the warning; it also stays off when the error is already
        // shown.
        SizeWarning = SizeError == null && settings.SizeWarningMb > 0 && EstimatedOutputBytes is { } est2 && est2 > warnThreshold
            ? $"Die neue XRechnung wird ca. {ByteSize.Format(EstimatedOutputBytes.Value)} groß. Viele Empfangsportale begrenzen die Rechnungsgröße – bitte die Vorgaben des Empfängers prüfen."
            : null;

        // CanCreate depends on SizeError, so commands are re-queried.
        RefreshCommands();
    }

    // ----------------------------- Navigation ------------------------------ //

    private bool CanEnterStep(WorkspaceStep step)
    {
        // While processing or after a result, no step can be entered, including step 1.
        if (IsProcessing || Result != null) return false;
        return step switch
        {
            WorkspaceStep.SelectInvoice => true,
            WorkspaceStep.AddAttachments => IsInvoiceLoaded,
            WorkspaceStep.CreateInvoice => IsInvoiceLoaded && ReadyAttachmentCount > 0 && !IsCheckingAttachments,
            _ => false,
        };
    }

    /// <summary>
    /// Next is possible only where the following step can be entered; on step 3 there is no next
    /// step.
    /// </summary>
    private bool CanGoNext() => CurrentStep switch
    {
        WorkspaceStep.SelectInvoice => CanEnterStep(WorkspaceStep.AddAttachments),
        WorkspaceStep.AddAttachments => CanEnterStep(WorkspaceStep.CreateInvoice),
        _ => false,
    };

    /// <summary>
    /// The check is repeated because GoNext may be called when CanExecute was last queried in a
    /// different state.
    /// </summary>
    private void GoNext() { if (CanGoNext()) CurrentStep = CurrentStep + 1; }
    private void GoBack() { if (CurrentStep > WorkspaceStep.SelectInvoice && !IsProcessing) CurrentStep = CurrentStep - 1; }

    /// <summary>
    /// Public entry point that applies the same rules as the step buttons.
    /// </summary>
    public void GoToStep(WorkspaceStep step)
    {
        if (CanEnterStep(step)) CurrentStep = step;
    }

    /// <summary>Wählt eine andere Rechnung (zurück zu Schritt 1).</summary>
    private void ChangeInvoice()
    {
        // The version bump discards any load still running; attachments are kept for the next
        // invoice.
        _loadVersion++;
        ClearInvoice();
        PathInput = string.Empty;
        InvoiceState = InvoiceLoadState.Empty;
        CurrentStep = WorkspaceStep.SelectInvoice;
    }

    private void UpdateSteps()
    {
        // Called from setters that can run before Steps is assigned in the constructor.
        if (Steps == null) return;
        foreach (StepItemViewModel step in Steps)
        {
            var stepNumber = (WorkspaceStep)step.Number;
            bool completed = stepNumber switch
            {
                WorkspaceStep.SelectInvoice => IsInvoiceLoaded,
                WorkspaceStep.AddAttachments => IsInvoiceLoaded && ReadyAttachmentCount > 0,
                WorkspaceStep.CreateInvoice => Result is { IsSuccess: true },
                _ => false,
            };
            // The current step is shown as Current, except step 3 after a successful run, which
            // shows Completed. Example: after success all three steps read Completed.
            step.State = stepNumber == CurrentStep && !(completed && stepNumber == WorkspaceStep.CreateInvoice)
                ? StepState.Current
                : completed
                    ? StepState.Completed
                    : StepState.Upcoming;
            // Enabled flags mirror CanEnterStep, so all steps are disabled while processing or
            // showing a result.
            step.IsEnabled = CanEnterStep(stepNumber);
        }
        // Navigation predicates read the same state as the step items, so they are re-queried
        // here.
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        GoToStepCommand.NotifyCanExecuteChanged();
    }

    // ------------------------- Ausgabedatei/-ordner ------------------------ //

    private void PrepareOutput()
    {
        // Without an invoice, or when already prepared for it, only re-validation runs, so edits
        // made earlier in step 3 survive going back and forth.
        if (Invoice is null || _outputPreparedFor == Invoice.FilePath)
        {
            ValidateOutput();
            return;
        }

        AppSettings settings = _dependencies.Settings.Current;
        string? sourceDir = Path.GetDirectoryName(Invoice.FilePath);
        // The setting picks the default folder, the last used folder, or otherwise the invoice's
        // own folder.
        string? chosen = settings.OutputLocation switch
        {
            OutputLocationMode.DefaultDirectory => settings.DefaultOutputDirectory,
            OutputLocationMode.LastUsed => settings.LastOutputDirectory,
            _ => sourceDir,
        };

        // A chosen folder that is blank or missing falls back to the invoice's folder.
        _outputDirectory = !string.IsNullOrWhiteSpace(chosen) && Directory.Exists(chosen) ? chosen : sourceDir;
        // Backing fields are set directly so validation runs once, after both values are in place.
        _outputFileName = PathRules.SuggestOutputFileName(Invoice.FileName);
        _outputPreparedFor = Invoice.FilePath;
        OnPropertiesChanged(nameof(OutputDirectory), nameof(OutputFileName));
        ValidateOutput();
    }

    private void ValidateOutput()
    {
        // The file name must pass the rules for an .xml name; folder checks run only if the name
        // is valid and a folder is set.
        string? error = PathRules.ValidateFileName(OutputFileName, ".xml");
        string? hint = null;

        if (error == null && !string.IsNullOrWhiteSpace(OutputDirectory))
        {
            if (!Directory.Exists(OutputDirectory)) error = "Der Ausgabeordner existiert nicht.";
            else
            {
                string full = Path.Combine(OutputDirectory, OutputFileName);
                // The output must not overwrite the source invoice or any listed PDF, rejected
                // ones included.
                if (Invoice != null && PathRules.AreSamePath(full, Invoice.FilePath))
                    error = "Die Ausgabedatei darf nicht die Ausgangsrechnung überschreiben. Bitte einen anderen Namen wählen.";
                else if (Attachments.Any(a => PathRules.AreSamePath(full, a.SourcePath)))
                    error = "Die Ausgabedatei darf keine der PDF-Quelldateien überschreiben.";
                else if (File.Exists(full))
                {
                    // An existing file is not an error; the hint previews the automatic unique
                    // name or announces the replace question, matching what CreateAsync does.
                    hint = _dependencies.Settings.Current.ExistingOutputFile == ExistingFileBehavior.CreateUniqueName
                        ? "Eine Datei mit diesem Namen existiert bereits – es wird automatisch „" + Path.GetFileName(PathRules.MakeUniqueFilePath(full)) + "“ verwendet."
                        : "Eine Datei mit diesem Namen existiert bereits. Vor dem Ersetzen werden Sie ausdrücklich gefragt.";
                }
            }
        }

        // CanCreate reads OutputFileNameError, so commands are refreshed after setting it.
        OutputFileNameError = error;
        OutputExistsHint = hint;
        OnPropertyChanged(nameof(OutputFullPath));
        RefreshCommands();
    }

    private void BrowseOutputFolder()
    {
        // The picker starts at the current folder; null means it was cancelled.
        string? folder = _dependencies.FilePicker.PickFolder("Ausgabeordner wählen", OutputDirectory);
        if (folder != null) OutputDirectory = folder;
    }

    private void UseSourceFolder()
    {
        // Assigning through the property triggers validation for the new folder.
        if (Invoice != null) OutputDirectory = Path.GetDirectoryName(Invoice.FilePath);
    }

    // ------------------------------ Erstellung ----------------------------- //

    /// <summary>
    /// Kernablauf der App: Anhangsplan → sichere Lese-/Prüf-/Einbettungs-/Kontrollpipeline
    /// → bei Erfolg optional Quelldateien löschen. Details im <see cref="InvoiceProcessor"/>.
    /// </summary>
    public async Task CreateAsync()
    {
        // The method is public, so the gate is checked again; the null checks also let the
        // compiler treat Invoice and OutputDirectory as non-null below.
        if (!CanCreate || Invoice is null || OutputDirectory is null) return;

        // The license is evaluated afresh here rather than read from the cached state.
        LicenseState license = _dependencies.License.Evaluate();
        bool trial = false;
        if (!license.AllowsProcessing)
        {
            // Without license and trial, creation stops; the dialog only offers to open the
            // license page.
            if (!_dependencies.Trial.IsAvailable)
            {
                if (_dependencies.Dialogs.Show(new DialogRequest
                {
                    Title = "Lizenz erforderlich",
                    Message = $"{license.Title}. {license.Message} Die {3} Erstellungen der Testversion sind verbraucht.",
                    Kind = DialogKind.Warning,
                    Buttons = new[] { new DialogButton("Zur Lizenzverwaltung", "license", IsPrimary: true), new DialogButton("Schließen", "cancel", IsCancel: true) },
                }).Is("license"))
                {
                    _navigate(AppPage.License);
                }
                return;
            }

            // With trial left the user chooses between a watermarked run, the license page, or
            // cancelling; any answer other than "trial" or "license" ends the method.
            DialogResponse choice = _dependencies.Dialogs.Show(new DialogRequest
            {
                Title = "Testversion – mit Wasserzeichen erstellen?",
                Message = $"Es ist keine gültige Lizenz vorhanden ({license.Title}). Das Programm arbeitet als Testversion: {_dependencies.Trial.RemainingText}.",
                Kind = DialogKind.Information,
                Items = new[]
                {
                    "Jede Seite der eingebetteten PDF-Dateien erhält ein deutlich sichtbares Wasserzeichen „TESTVERSION“.",
                    "Ihre Original-PDF-Dateien bleiben unverändert.",
                    "Die Funktion „Ursprungsdateien löschen“ ist in der Testversion nicht aktiv.",
                    "Für die Vollversion ohne Wasserzeichen importieren Sie eine Lizenzdatei (Lizenzverwaltung).",
                },
                Buttons = new[]
                {
                    new DialogButton("Mit Wasserzeichen erstellen", "trial", IsPrimary: true),
                    new DialogButton("Zur Lizenzverwaltung", "license"),
                    new DialogButton("Abbrechen", "cancel", IsCancel: true),
                },
            });
            if (choice.Is("license")) { _navigate(AppPage.License); return; }
            if (!choice.Is("trial")) return;
            trial = true;
        }

        // The invoice is captured locally so later property changes cannot alter the run.
        InvoiceAnalysis invoice = Invoice;
        IReadOnlyList<PlannedAttachment> planned;
        try
        {
            // Only ready attachments are planned, with their assigned names and descriptions; a
            // planning rule violation shows its user message and stops.
            planned = AttachmentPlanner.Plan(invoice,
                Attachments.Where(a => a.IsReady).Select(a => new AttachmentDraft(a.Source!, a.FileName!, a.Description)).ToList());
        }
        catch (XRechnungException ex)
        {
            _dependencies.Dialogs.ShowMessage("Anhänge prüfen", ex.UserMessage, DialogKind.Warning);
            return;
        }

        string outputPath = Path.Combine(OutputDirectory, OutputFileName);
        bool overwrite = false;
        // The existing-file check is repeated because the file may have appeared since
        // ValidateOutput ran.
        if (File.Exists(outputPath))
        {
            if (_dependencies.Settings.Current.ExistingOutputFile == ExistingFileBehavior.CreateUniqueName)
            {
                // In automatic mode only the local path changes; the file name field keeps what
                // was typed and the notification tells the new name.
                outputPath = PathRules.MakeUniqueFilePath(outputPath);
                _dependencies.Notifications.Notify($"Die Datei existiert bereits – gespeichert wird als „{Path.GetFileName(outputPath)}“.", NotificationKind.Info);
            }
            else
            {
                DialogResponse choice = _dependencies.Dialogs.Show(new DialogRequest
                {
                    Title = "Datei existiert bereits",
                    Message = $"Im Ausgabeordner gibt es bereits die Datei „{Path.GetFileName(outputPath)}“. Wie möchten Sie fortfahren?",
                    Kind = DialogKind.Warning,
                    Buttons = new[]
                    {
                        new DialogButton("Neuen Namen verwenden", "rename", IsPrimary: true),
                        new DialogButton("Ersetzen", "replace", IsDanger: true),
                        new DialogButton("Abbrechen", "cancel", IsCancel: true),
                    },
                });
                // Rename writes the new name back into the field; Replace sets the flag passed on
                // as OverwriteConfirmed; any other answer cancels.
                if (choice.Is("rename"))
                {
                    outputPath = PathRules.MakeUniqueFilePath(outputPath);
                    OutputFileName = Path.GetFileName(outputPath);
                }
                else if (choice.Is("replace")) overwrite = true;
                else return;
            }
        }

        // Settings are read once so the whole run uses one consistent snapshot.
        AppSettings settings = _dependencies.Settings.Current;

        // Testversion: eingebettete PDFs bekommen ein sichtbares Wasserzeichen.
        string? trialDirectory = null;
        // Without trial the planned attachments are embedded as they are; in trial mode they are
        // replaced by watermarked copies.
        IReadOnlyList<PlannedAttachment> embedded = planned;
        if (trial)
        {
            // A new GUID-named temporary folder per run keeps concurrent or leftover copies apart.
            trialDirectory = Path.Combine(Path.GetTempPath(), "XRPE-Testversion-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Processing is flagged during watermarking so commands are disabled while the
                // copies are made.
                IsProcessing = true;
                ProgressValue = 0;
                ProgressText = "Wasserzeichen der Testversion wird eingefügt …";
                // A local copy lets the lambda capture a non-null string.
                string directory = trialDirectory;
                embedded = await Task.Run(() => WatermarkForTrial(planned, directory)).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is XRechnungException or IOException or UnauthorizedAccessException)
            {
                // On failure the flag is reset, the temporary folder removed and the translated
                // error shown; nothing is created.
                IsProcessing = false;
                TryDeleteDirectory(trialDirectory);
                UserFacingError error = FileErrorTranslator.Translate(ex, null, "Wasserzeichen einfügen");
                _dependencies.Logger.Warning("Testversion: Wasserzeichen nicht möglich – " + error.Message);
                _dependencies.Dialogs.ShowMessage("Wasserzeichen nicht möglich", error.Message, DialogKind.Warning);
                return;
            }
        }

        var processor = new InvoiceProcessor(_dependencies.FileCommitter);
        var request = new ProcessingRequest
        {
            Invoice = invoice,
            InputSchema = _invoiceSchema,
            Attachments = embedded,
            OutputPath = outputPath,
            OverwriteConfirmed = overwrite,
            MaxOutputBytes = ByteSize.FromMegabytes(settings.MaxOutputSizeMb),
        };

        // A fresh token source per run; CancelCommand becomes available once IsProcessing is set
        // below.
        _processingCancellation = new CancellationTokenSource();
        IsProcessing = true;
        ProgressValue = 0;
        ProgressText = "Vorbereitung …";

        ProcessingOutcome outcome;
        try
        {
            // Progress<T> created here posts its callbacks to this context, so properties update
            // there. Fractions 0–1 become percent with one decimal: 0.4567 gives 45.7.
            var progress = new Progress<ProcessingProgress>(p =>
            {
                ProgressValue = Math.Round(p.Fraction * 100, 1);
                ProgressText = p.Message;
            });
            outcome = await processor.ProcessAsync(request, progress, _processingCancellation.Token).ConfigureAwait(true);
        }
        finally
        {
            // Runs whether processing succeeds, fails or throws: the token source is released and
            // the watermarked copies are removed.
            _processingCancellation.Dispose();
            _processingCancellation = null;
            // Die mit Wasserzeichen versehenen Ableitungen dienen nur der Einbettung.
            TryDeleteDirectory(trialDirectory);
        }

        // Deletion stays NotEnabled unless the run succeeded and the setting is on.
        DeletionReport deletion = DeletionReport.NotEnabled;
        if (outcome.IsSuccess && settings.DeleteSourcesAfterSuccess)
        {
            // In trial mode a skipped report is recorded instead of deleting the originals.
            if (trial)
            {
                // Die Testversion löscht keine Originale.
                deletion = new DeletionReport(DeletionStatus.Skipped,
                    Array.Empty<FileDeletionResult>(), "Testversion: Die Ursprungsdateien werden nicht gelöscht.");
            }
            else
            {
                ProgressText = "Quelldateien werden gelöscht …";
                // The original sources from planned are passed, not the watermarked copies.
                deletion = DeleteSources(outcome, invoice, planned, settings);
            }
        }

        string? trialNote = null;
        // A trial creation is counted only on success, so failed or cancelled runs do not use one
        // up.
        if (trial && outcome.IsSuccess)
        {
            _dependencies.Trial.RecordCreation();
            trialNote = "Erstellt mit der Testversion: Die eingebetteten PDF-Dateien tragen das Wasserzeichen „TESTVERSION“. Verbleibend: " +
                        _dependencies.Trial.RemainingText + ".";
        }

        // History stores the original planned attachments, the outcome, the deletion report and
        // the trial flag.
        HistoryEntry entry = _dependencies.History.Build(invoice, planned, outcome, deletion, trial);
        _dependencies.History.Record(entry);
        _dependencies.Logger.Log(outcome.IsSuccess ? LogLevel.Info : LogLevel.Warning,
            $"Verarbeitung {outcome.Status}: {invoice.FileName} → {Path.GetFileName(outcome.OutputPath)} ({planned.Count} Anhänge, {Display.Duration(outcome.Duration)}).");

        // The result is set after processing ends; its setter locks navigation and enables the
        // result commands.
        IsProcessing = false;
        ProgressValue = outcome.IsSuccess ? 100 : 0;
        Result = new ResultViewModel(outcome, deletion, trialNote);

        if (outcome.IsSuccess)
        {
            // The output folder is remembered and the after-success action runs only for
            // successful runs.
            RememberDirectory(outcome.OutputPath, (s, dir) => s.LastOutputDirectory = dir);
            RunAfterSuccessAction(outcome.OutputPath);
        }
    }

    /// <summary>
    /// Erzeugt eine mit Wasserzeichen versehene Kopie jedes einzubettenden
    /// PDF-Dokuments in <paramref name="directory"/>. Das Original bleibt unverändert.
    /// </summary>
    private static IReadOnlyList<PlannedAttachment> WatermarkForTrial(IReadOnlyList<PlannedAttachment> planned, string directory)
    {
        // Copies are written as 001.pdf, 002.pdf and so on in the given folder; index 0 becomes
        // 001.pdf.
        Directory.CreateDirectory(directory);
        var result = new List<PlannedAttachment>(planned.Count);
        for (int index = 0; index < planned.Count; index++)
        {
            PlannedAttachment item = planned[index];
            string target = Path.Combine(directory, $"{index + 1:000}.pdf");

            // The source hash is passed along with the paths; the watermarked file is written to
            // target.
            PdfWatermarkResult watermarked = PdfWatermarker.Apply(item.Source.FilePath, target, item.Source.Sha256);

            // The copy gets its own length, hash and write time, so later checks refer to the file
            // actually embedded.
            var clone = new AttachmentSource(
                target,
                watermarked.Length,
                watermarked.Sha256,
                File.GetLastWriteTimeUtc(target));
            // The with-expression copies the planned item and replaces only Source, keeping its
            // other planned values.
            result.Add(item with { Source = clone });
        }
        return result;
    }

    private static void TryDeleteDirectory(string? directory)
    {
        // Null means no trial folder was made; I/O and access errors while deleting the temporary
        // folder are swallowed.
        if (directory is null) return;
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* temporär */ }
    }

    private DeletionReport DeleteSources(ProcessingOutcome outcome, InvoiceAnalysis invoice, IReadOnlyList<PlannedAttachment> planned, AppSettings settings)
    {
        // The list contains the invoice path followed by every planned PDF source; it is both
        // checked and shown to the user.
        var protectedTrail = new List<string> { invoice.FilePath };
        protectedTrail.AddRange(planned.Select(p => p.Source.FilePath));

        // If any deletion condition is unmet, nothing is deleted and the unmet conditions are
        // joined into the report text.
        DeletionDecision decision = SourceDeletionService.Evaluate(outcome, settings, protectedTrail);
        if (!decision.Allowed)
        {
            _dependencies.Notifications.Notify("Die Quelldateien wurden nicht gelöscht, da nicht alle Sicherheitsbedingungen erfüllt waren.", NotificationKind.Warning);
            return new DeletionReport(DeletionStatus.Skipped, Array.Empty<FileDeletionResult>(),
                "Nicht gelöscht: " + string.Join(" ", decision.UnmetConditions));
        }

        // With confirmation on, any answer but "yes" keeps the files and records DeclinedByUser.
        if (settings.ConfirmBeforeDelete)
        {
            DialogResponse confirm = _dependencies.Dialogs.Show(new DialogRequest
            {
                Title = "Quelldateien löschen?",
                Message = "Die neue XRechnung wurde erstellt, erneut eingelesen und geprüft (XML, Struktur, Anhänge, Schema)." +
                          Environment.NewLine + Environment.NewLine +
                          "Folgende Dateien werden an ihrem ursprünglichen Speicherort in den Papierkorb verschoben:",
                Kind = DialogKind.Question,
                Items = protectedTrail,
                Buttons = new[]
                {
                    new DialogButton("In den Papierkorb verschieben", "yes", IsPrimary: true, IsDanger: true),
                    new DialogButton("Dateien behalten", "no", IsCancel: true),
                },
            });
            if (!confirm.Is("yes"))
                return new DeletionReport(DeletionStatus.DeclinedByUser, Array.Empty<FileDeletionResult>(), "Die Quelldateien wurden auf Wunsch behalten.");
        }

        // Files that failed or were not moved to the recycle bin are logged one by one; any status
        // other than Deleted is also reported to the user.
        DeletionReport report = _dependencies.Deletion.DeleteSources(protectedTrail);
        foreach (FileDeletionResult file in report.Files.Where(f => f.Outcome is RecycleOutcome.Failed or RecycleOutcome.NotRecycled))
        {
            _dependencies.Logger.Warning("Quelldatei nicht gelöscht: " + Path.GetFileName(file.Path) + " – " + file.Message);
        }
        if (report.Status != DeletionStatus.Deleted) _dependencies.Notifications.Notify(report.Summary, NotificationKind.Warning);
        return report;
    }

    private void RunAfterSuccessAction(string outputPath)
    {
        try
        {
            // Only the two listed settings trigger an action; any other value does nothing.
            switch (_dependencies.Settings.Current.AfterSuccess)
            {
                case AfterSuccessAction.OpenOutputFolder:
                    _dependencies.Shell.OpenFolder(Path.GetDirectoryName(outputPath)!);
                    break;
                case AfterSuccessAction.ShowFileInExplorer:
                    _dependencies.Shell.ShowInExplorer(outputPath);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _dependencies.Logger.Warning("Explorer konnte nicht geöffnet werden.", ex);
        }
    }

    private void CancelProcessing()
    {
        // Only requests cancellation; the outcome still comes back from ProcessAsync and is shown
        // as the result.
        _processingCancellation?.Cancel();
        ProgressText = "Wird abgebrochen …";
    }

    private void OpenOutputFolder()
    {
        if (Result == null) return;
        // The folder may have been removed since the run, so it is checked before opening.
        if (!Directory.Exists(Result.OutputDirectory))
        {
            _dependencies.Notifications.Notify("Der Ausgabeordner ist nicht mehr vorhanden.", NotificationKind.Warning);
            return;
        }
        _dependencies.Shell.OpenFolder(Result.OutputDirectory);
    }

    private void ShowOutputFile()
    {
        if (Result == null) return;
        // The same check for the output file before selecting it in the file view.
        if (!File.Exists(Result.OutputPath))
        {
            _dependencies.Notifications.Notify("Die erstellte Datei ist nicht mehr vorhanden.", NotificationKind.Warning);
            return;
        }
        _dependencies.Shell.ShowInExplorer(Result.OutputPath);
    }

    /// <summary>Wiederholung nach Fehler oder Abbruch.</summary>
    private void Retry()
    {
        // Invoice and attachments are kept; only the result is dropped so creation can start
        // again.
        Result = null;
        ProgressValue = 0;
        // If the step is already 3 the setter changes nothing, so validation is called explicitly
        // to pick up a file that the failed run may have left.
        CurrentStep = WorkspaceStep.CreateInvoice;
        ValidateOutput();
    }

    /// <summary>Beginnt eine neue Rechnung.</summary>
    public void ResetWorkspace()
    {
        // A reset during processing is ignored; the version bump discards any load still running.
        if (IsProcessing) return;
        _loadVersion++;
        ClearInvoice();
        Attachments.Clear();
        PathInput = string.Empty;
        // Output backing fields are cleared directly and their notifications raised together at
        // the end.
        _outputDirectory = null;
        _outputFileName = string.Empty;
        _outputPreparedFor = null;
        OutputFileNameError = null;
        OutputExistsHint = null;
        ProgressValue = 0;
        ProgressText = string.Empty;
        // The result is cleared before the state and step, so navigation is unlocked when the step
        // indicators refresh.
        Result = null;
        InvoiceState = InvoiceLoadState.Empty;
        CurrentStep = WorkspaceStep.SelectInvoice;
        OnPropertiesChanged(nameof(OutputDirectory), nameof(OutputFileName), nameof(OutputFullPath));
        UpdateSteps();
    }

    /// <summary>Nach einer abgeschlossenen Verarbeitung beginnt der nächste Vorgang frisch.</summary>
    private Task StartFreshIfCompletedAsync()
    {
        // Resets only after a finished run; the task is already complete, so awaiting it just
        // keeps call sites uniform.
        if (Result != null) ResetWorkspace();
        return Task.CompletedTask;
    }

    // ------------------------------ Einstellungen -------------------------- //

    private void OnSettingsChanged()
    {
        // Changed size limits or output behavior may add or remove SizeError and output messages.
        OnPropertiesChanged(nameof(DeleteSourcesEnabled));
        UpdateEstimates();
        ValidateOutput();
    }

    private void OnLicenseChanged() =>
        OnPropertiesChanged(nameof(LicenseAllowsProcessing), nameof(LicenseHint),
            nameof(IsTrialMode), nameof(IsBlockedWithoutLicense), nameof(TrialHint));

    private void RememberDirectory(string filePath, Action<AppSettings, string> assign)
    {
        // Does nothing unless remembering is enabled; a path without a folder part is skipped.
        if (!_dependencies.Settings.Current.RememberLastDirectories) return;
        string? dir = Path.GetDirectoryName(filePath);
        if (dir != null) _dependencies.Settings.Update(s => assign(s, dir));
    }

    /// <summary>
    /// Returns a folder only if remembering is on and the remembered folder still exists; otherwise
    /// the dialog uses its default.
    /// </summary>
    private string? InitialDirectory(string? remembered) =>
        !_dependencies.Settings.Current.RememberLastDirectories || remembered == null || !Directory.Exists(remembered) ? null : remembered;

    private void RefreshCommands()
    {
        // Setters can call this before the constructor has assigned the commands; CreateCommand is
        // assigned late among them, so its null check covers the earlier ones.
        if (CreateCommand == null) return;
        BrowseInvoiceCommand.NotifyCanExecuteChanged();
        LoadFromPathCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        DropFilesCommand.NotifyCanExecuteChanged();
        BrowsePdfsCommand.NotifyCanExecuteChanged();
        RemoveAllAttachmentsCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
        BackCommand.NotifyCanExecuteChanged();
        GoToStepCommand.NotifyCanExecuteChanged();
        ChangeInvoiceCommand.NotifyCanExecuteChanged();
        BrowseOutputFolderCommand.NotifyCanExecuteChanged();
        UseSourceFolderCommand.NotifyCanExecuteChanged();
        CreateCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        OpenOutputFolderCommand.NotifyCanExecuteChanged();
        ShowOutputFileCommand.NotifyCanExecuteChanged();
        NewInvoiceCommand.NotifyCanExecuteChanged();
        RetryCommand.NotifyCanExecuteChanged();
        // CanCreate is computed and not stored, so its change notification is raised whenever
        // commands are re-queried.
        OnPropertyChanged(nameof(CanCreate));
    }
}
