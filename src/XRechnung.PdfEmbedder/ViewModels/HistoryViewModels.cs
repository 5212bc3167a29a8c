/*
 * Turns recorded processing-history entries into display rows and provides the filtered,
 * searchable history view built on them. HistoryEntryViewModel wraps one HistoryEntry. It
 * precomputes local date and time text, a status colour and the attachment fields, and its Matches
 * method runs the text search. HistoryViewModel reads every entry from the recorder's store into a
 * newest-first master list, then rebuilds the bound Entries collection from it in ApplyFilter. The
 * filter setters, new entries reported by the recorder, Load, ResetFilters and ClearHistory all
 * end in ApplyFilter. Entries reported before the first Load are ignored.
 */
using System.Collections.ObjectModel;
using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Presentation;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Darstellung eines einzelnen Verlaufseintrags.</summary>
public sealed class HistoryEntryViewModel
{
    /// <summary>
    /// The display values that depend on the entry are computed once here. They do not follow later
    /// changes to the entry.
    /// </summary>
    public HistoryEntryViewModel(HistoryEntry entry)
    {
        Entry = entry;
        // Timestamp holds local wall-clock time because ApplyFilter compares it against local day
        // boundaries taken from the clock.
        var local = entry.Timestamp.ToLocalTime();
        Timestamp = local.DateTime;
        DateText = local.ToString("dd.MM.yyyy", Display.German);
        TimeText = local.ToString("HH:mm:ss", Display.German);
        StatusText = HistoryEntry.ResultDisplayName(entry.Result);
        // Any result other than Success, SuccessWithWarnings or Cancelled, Failed included, is
        // shown as an error.
        Status = entry.Result switch
        {
            HistoryResult.Success => StatusKind.Success,
            HistoryResult.SuccessWithWarnings => StatusKind.Warning,
            HistoryResult.Cancelled => StatusKind.Neutral,
            _ => StatusKind.Error,
        };
        // Each attachment becomes one field. The embedded name is preferred over the original file
        // name, and the hash line is null when no hash was recorded.
        Attachments = [.. entry.Attachments.Select(a => new InvoiceField(
            a.EmbeddedFileName ?? a.FileName,
            ByteSize.Format(a.Size),
            a.Sha256 is null ? null : "SHA-256 " + a.Sha256))];
    }

    /// <summary>Der zugrunde liegende Eintrag (für den CSV-Export).</summary>
    public HistoryEntry Entry { get; }

    public DateTime Timestamp { get; }
    public string DateText { get; }
    public string TimeText { get; }
    public string StatusText { get; }
    public StatusKind Status { get; }

    /// <summary>
    /// A dash stands in for missing optional values, so the UI never shows an empty cell.
    /// </summary>
    public string InvoiceNumber => Entry.InvoiceNumber ?? "–";
    public string SourceFileName => Entry.SourceFileName;
    public string SourceDirectory => Entry.SourceDirectory;
    public int AttachmentCount => Entry.Attachments.Count;
    public string TotalPdfSize => ByteSize.Format(Entry.TotalPdfBytes);
    public string OutputFileName => Entry.OutputFileName ?? "–";
    public string OutputPath => Entry.OutputPath;
    public string OutputSize => Entry.OutputSize is { } size ? ByteSize.Format(size) : "–";
    public string Validation => Entry.ValidationSummary ?? "–";
    public string ValidationShort => Entry.SchemaStatus ?? "–";
    public string Deletion => HistoryEntry.DeletionDisplayName(Entry.Deletion);
    public string? DeletionDetails => Entry.DeletionDetails;
    public string? User => Entry.User;
    public string? Machine => Entry.Machine;
    public string Duration => Display.Duration(TimeSpan.FromSeconds(Entry.DurationSeconds));
    public string? SourceSha256 => Entry.SourceSha256;
    public string? OutputSha256 => Entry.OutputSha256;

    public IReadOnlyList<InvoiceField> Attachments { get; }
    public IReadOnlyList<string> Errors => Entry.Errors;
    public IReadOnlyList<string> Warnings => Entry.Warnings;
    public bool HasErrors => Entry.Errors.Count > 0;
    public bool HasWarnings => Entry.Warnings.Count > 0;
    /// <summary>
    /// True when at least one of the two hashes is present.
    /// </summary>
    public bool HasHashes => Entry.SourceSha256 is not null || Entry.OutputSha256 is not null;

    /// <summary>Prüft, ob der Eintrag zur Suche passt.</summary>
    public bool Matches(string? search)
    {
        // An empty or whitespace-only search accepts every entry, so a cleared search box filters
        // nothing.
        if (string.IsNullOrWhiteSpace(search))
        {
            return true;
        }

        // Surrounding spaces are dropped. For example, " re-1 " becomes "re-1" and matches the
        // invoice number "RE-17", because the comparison ignores case.
        var term = search.Trim();
        // The displayed status and date text are searched too, so the user can type what the list
        // shows. Attachments match on either their original or their embedded name.
        return Contains(Entry.SourceFileName, term)
               || Contains(Entry.InvoiceNumber, term)
               || Contains(Entry.OutputFileName, term)
               || Contains(Entry.User, term)
               || Contains(Entry.Machine, term)
               || Contains(StatusText, term)
               || Contains(DateText, term)
               || Entry.Attachments.Any(a => Contains(a.FileName, term) || Contains(a.EmbeddedFileName, term));
    }

    /// <summary>
    /// A null value never matches. Case is ignored using the current culture's rules.
    /// </summary>
    private static bool Contains(string? value, string search)
        => value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) == true;
}

/// <summary>Zustand der Protokoll-Ansicht.</summary>
public sealed class HistoryViewModel : ObservableObject
{
    private readonly HistoryRecorder _recorder;
    private readonly IDialogService _dialogs;
    private readonly IFilePickerService _filePicker;
    private readonly IShellService _shell;
    private readonly INotificationService _notifications;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;

    private HistoryStatusFilter _statusFilter;
    private HistoryPeriodFilter _periodFilter;
    private HistoryEntryViewModel? _selected;
    /// <summary>
    /// Gates both EnsureLoaded and the EntryAdded handler. Until the first load, nothing is read
    /// and incoming entries are not collected.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Master list of all loaded entries, newest first. Entries is always rebuilt from it and never
    /// edited directly.
    /// </summary>
    private List<HistoryEntryViewModel> _all = [];
    private string _searchText = string.Empty;

    public HistoryViewModel(
        HistoryRecorder recorder,
        IDialogService dialogs,
        IFilePickerService filePicker,
        IShellService shell,
        INotificationService notifications,
        IClock clock,
        IAppLogger logger)
    {
        _recorder = recorder;
        _dialogs = dialogs;
        _filePicker = filePicker;
        _shell = shell;
        _notifications = notifications;
        _clock = clock;
        _logger = logger;

        RefreshCommand = new RelayCommand(Load);
        // Export of the filtered view is enabled only while at least one entry is visible.
        // ApplyFilter re-evaluates this after each rebuild.
        ExportCsvCommand = new RelayCommand(ExportCsv, () => Entries.Count > 0);
        ExportAllCommand = new RelayCommand(ExportAllCsv);
        ClearCommand = new RelayCommand(ClearHistory);
        // Enabled only when the selected entry's output file exists right now. This is re-checked
        // whenever Selected changes.
        OpenOutputFolderCommand = new RelayCommand(OpenOutputFolder, () => Selected?.OutputPath is { } path
                                                                          && File.Exists(path));
        ResetFiltersCommand = new RelayCommand(ResetFilters);

        // Neue Verarbeitungen erscheinen sofort, ohne erneutes Einlesen
        _recorder.EntryAdded += (_, entry) =>
        {
            if (_isLoaded)
            {
                // Inserted at the front to keep the newest-first order that Load establishes, then
                // the current filters decide whether the new entry is visible.
                _all.Insert(0, new HistoryEntryViewModel(entry));
                ApplyFilter();
            }
        };
    }

    public ObservableCollection<HistoryEntryViewModel> Entries { get; } = [];

    /// <summary>
    /// Filter values paired with their German labels for the selection boxes.
    /// </summary>
    public IReadOnlyList<FilterOption<HistoryStatusFilter>> StatusOptions { get; } =
    [
        new(HistoryStatusFilter.All, "Alle Ergebnisse"),
        new(HistoryStatusFilter.Success, "Erfolgreich"),
        new(HistoryStatusFilter.Warnings, "Mit Warnungen"),
        new(HistoryStatusFilter.Failed, "Fehlgeschlagen"),
        new(HistoryStatusFilter.Cancelled, "Abgebrochen"),
    ];

    public IReadOnlyList<FilterOption<HistoryPeriodFilter>> PeriodOptions { get; } =
    [
        new(HistoryPeriodFilter.All, "Gesamter Zeitraum"),
        new(HistoryPeriodFilter.Today, "Heute"),
        new(HistoryPeriodFilter.Last7Days, "Letzte 7 Tage"),
        new(HistoryPeriodFilter.Last30Days, "Letzte 30 Tage"),
        new(HistoryPeriodFilter.ThisYear, "Dieses Jahr"),
    ];

    public RelayCommand RefreshCommand { get; }
    public RelayCommand ExportCsvCommand { get; }
    public RelayCommand ExportAllCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand OpenOutputFolderCommand { get; }
    public RelayCommand ResetFiltersCommand { get; }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // SetProperty reports a change only when the value differs, so assigning the same text
            // does not refilter. Null is stored as an empty string.
            if (SetProperty(ref _searchText, value ?? string.Empty))
            {
                ApplyFilter();
            }
        }
    }

    public HistoryStatusFilter StatusFilter
    {
        get => _statusFilter;
        set
        {
            if (SetProperty(ref _statusFilter, value))
            {
                ApplyFilter();
            }
        }
    }

    public HistoryPeriodFilter PeriodFilter
    {
        get => _periodFilter;
        set
        {
            if (SetProperty(ref _periodFilter, value))
            {
                ApplyFilter();
            }
        }
    }

    public HistoryEntryViewModel? Selected
    {
        get => _selected;
        set
        {
            // HasSelection and the open-folder command both depend on Selected, so both are
            // refreshed here.
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                OpenOutputFolderCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool HasSelection => Selected is not null;
    public int TotalCount => _all.Count;
    public bool IsEmpty => _all.Count == 0;

    /// <summary>
    /// With nothing filtered out, only the total is shown. Otherwise the text reads, for example,
    /// "3 von 12 Einträgen", which is why the dative plural is passed in that branch.
    /// </summary>
    public string CountText => Entries.Count == _all.Count
        ? Display.Count(_all.Count, "Eintrag", "Einträge")
        : $"{Entries.Count} von {Display.Count(_all.Count, "Eintrag", "Einträgen")}";

    /// <summary>Speicherort des Verlaufs.</summary>
    public string StoragePath => _recorder.Store.FilePath;

    /// <summary>Liest den Verlauf erneut ein.</summary>
    public void Load()
    {
        try
        {
            // Entries are sorted by timestamp descending, whatever order the store returns them
            // in.
            _all = [.. _recorder.Store.ReadAll()
                .OrderByDescending(e => e.Timestamp)
                .Select(e => new HistoryEntryViewModel(e))];
            // Unreadable lines skipped by the store are reported as a warning while the readable
            // entries are still shown.
            if (_recorder.Store.LastSkippedLines > 0)
            {
                _notifications.Notify(
                    $"{_recorder.Store.LastSkippedLines} beschädigte Verlaufszeile(n) wurden übersprungen.",
                    NotificationKind.Warning);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("Verlauf konnte nicht gelesen werden.", exception);
            _all = [];
            _notifications.Notify("Der Verarbeitungsverlauf konnte nicht gelesen werden.", NotificationKind.Error);
        }

        // This is set even after a failed read, so EnsureLoaded will not retry. Only
        // RefreshCommand reloads.
        _isLoaded = true;
        ApplyFilter();
    }

    /// <summary>Lädt den Verlauf nur bei Bedarf.</summary>
    public void EnsureLoaded()
    {
        if (!_isLoaded)
        {
            Load();
        }
    }

    /// <summary>
    /// Periods start at local midnight and include today. For Last7Days, today plus the six days
    /// before it are kept, and for Last30Days, today plus the 29 days before it.
    /// </summary>
    private void ApplyFilter()
    {
        var now = _clock.Now.LocalDateTime;
        DateTime? from = PeriodFilter switch
        {
            HistoryPeriodFilter.Today => now.Date,
            HistoryPeriodFilter.Last7Days => now.Date.AddDays(-6),
            HistoryPeriodFilter.Last30Days => now.Date.AddDays(-29),
            HistoryPeriodFilter.ThisYear => new DateTime(now.Year, 1, 1),
            _ => null,
        };

        // The same HistoryEntryViewModel instances are reused from _all, so Contains finds the
        // previous selection by reference. If it is no longer visible, the first visible entry is
        // selected, or null if nothing is visible.
        var previousSelection = Selected;
        Entries.Clear();
        foreach (var entry in _all)
        {
            // A null start means no period limit.
            if (from is not null && entry.Timestamp < from)
            {
                continue;
            }

            // HistoryStatusFilter.All and any unlisted value fall to the default branch and keep
            // the entry.
            var matches = StatusFilter switch
            {
                HistoryStatusFilter.Success => entry.Entry.Result == HistoryResult.Success,
                HistoryStatusFilter.Warnings => entry.Entry.Result == HistoryResult.SuccessWithWarnings,
                HistoryStatusFilter.Failed => entry.Entry.Result == HistoryResult.Failed,
                HistoryStatusFilter.Cancelled => entry.Entry.Result == HistoryResult.Cancelled,
                _ => true,
            };

            if (matches && entry.Matches(SearchText))
            {
                Entries.Add(entry);
            }
        }

        Selected = previousSelection is not null && Entries.Contains(previousSelection)
            ? previousSelection
            : Entries.FirstOrDefault();

        // These properties are computed from the lists, so their change notifications are raised
        // by hand after every rebuild.
        OnPropertiesChanged(nameof(CountText), nameof(TotalCount), nameof(IsEmpty));
        ExportCsvCommand.NotifyCanExecuteChanged();
        ClearCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Setzt alle Filter zurück.</summary>
    private void ResetFilters()
    {
        // The backing fields are written directly so that ApplyFilter runs once instead of once
        // per property setter. The notifications are then raised together.
        _searchText = string.Empty;
        _statusFilter = HistoryStatusFilter.All;
        _periodFilter = HistoryPeriodFilter.All;
        OnPropertiesChanged(nameof(SearchText), nameof(StatusFilter), nameof(PeriodFilter));
        ApplyFilter();
    }

    /// <summary>Exportiert die aktuell gefilterten Einträge.</summary>
    public void ExportCsv()
        => Export([.. Entries]);

    /// <summary>Exportiert den gesamten Verlauf.</summary>
    public void ExportAllCsv()
    {
        // Loads first, so a full export works even if the history view was never opened.
        EnsureLoaded();
        if (_all.Count == 0)
        {
            _notifications.Notify("Der Verarbeitungsverlauf ist leer.", NotificationKind.Info);
            return;
        }

        Export(_all);
    }

    private void Export(IReadOnlyList<HistoryEntryViewModel> entries)
    {
        // The default file name uses today's date from the injected clock.
        var defaultName = $"XRechnung-Verlauf_{_clock.Now:yyyy-MM-dd}.csv";
        var target = _filePicker.SaveFile(new FilePickerOptions(
            "Verarbeitungsverlauf exportieren",
            "CSV-Datei (*.csv)|*.csv",
            null,
            defaultName,
            ".csv"));
        // A null target means the save dialog was cancelled, and nothing is written.
        if (target is null)
        {
            return;
        }

        try
        {
            HistoryStore.ExportCsv(entries.Select(e => e.Entry), target);
            _notifications.Notify(
                $"{Display.Count(entries.Count, "Eintrag", "Einträge")} exportiert.",
                NotificationKind.Success);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("CSV-Export fehlgeschlagen.", exception);
            // File errors are turned into a user-facing message with technical details instead of
            // showing the raw exception.
            var error = FileErrorTranslator.Translate(exception, target, "CSV-Export");
            _dialogs.ShowMessage("Export fehlgeschlagen", error.Message, DialogKind.Error, error.TechnicalDetails);
        }
    }

    /// <summary>Löscht den gesamten Verlauf (nach Rückfrage).</summary>
    public void ClearHistory()
    {
        EnsureLoaded();
        if (_all.Count == 0)
        {
            _notifications.Notify("Der Verarbeitungsverlauf ist bereits leer.", NotificationKind.Info);
            return;
        }

        // Declining the confirmation leaves both the store and the list untouched.
        if (!_dialogs.Confirm(
                "Verlauf löschen?",
                $"Alle {_all.Count} Einträge des Verarbeitungsverlaufs werden dauerhaft gelöscht. "
                + "Erstellte Rechnungen bleiben unverändert. Tipp: Exportieren Sie den Verlauf vorher als CSV.",
                "Verlauf löschen",
                "Abbrechen",
                DialogKind.Warning))
        {
            return;
        }

        try
        {
            // The in-memory list is emptied only after the store was cleared successfully, so
            // after a failure the view still shows the old entries.
            _recorder.Store.Clear();
            _all = [];
            ApplyFilter();
            _notifications.Notify("Der Verarbeitungsverlauf wurde gelöscht.", NotificationKind.Success);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Error("Verlauf konnte nicht gelöscht werden.", exception);
            _dialogs.ShowMessage(
                "Löschen fehlgeschlagen",
                "Der Verlauf konnte nicht gelöscht werden.",
                DialogKind.Error,
                exception.Message);
        }
    }

    private void OpenOutputFolder()
    {
        // The file is checked again because it may have been removed after the command's
        // CanExecute was last evaluated.
        var path = Selected?.OutputPath;
        if (path is not null && File.Exists(path))
        {
            _shell.ShowInExplorer(path);
        }
    }
}
