/*
 * Connects the settings page to SettingsService. Each getter reads the current AppSettings, and
 * each setter passes a mutation to Save, which hands it to SettingsService.Update and shows an
 * error notification if that returns false. The setter then raises the property change. Enabling
 * source deletion or disabling history first asks for confirmation. If the user refuses, the
 * setter raises the change without saving, so the bound control snaps back to the stored value.
 * Commands browse for the default output folder, open the data folder, or navigate through the
 * callback the shell passes in, and the History and License view models are exposed for their
 * sections.
 */
using System.Collections.Generic;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>
/// View model of the settings page: application behavior, file handling, history and limits. Every change
/// is persisted immediately, so the page behaves like a native settings screen without an explicit save.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settings;
    private readonly IThemeService _theme;
    private readonly IDialogService _dialogs;
    private readonly IFilePickerService _filePicker;
    private readonly IShellService _shell;
    private readonly INotificationService _notifications;
    private readonly AppDataPaths _paths;

    /// <summary>
    /// Each option pairs a stored enum value with its German display label, created once per
    /// instance.
    /// </summary>
    public IReadOnlyList<FilterOption<OutputLocationMode>> OutputLocationOptions { get; } =
    [
        new(OutputLocationMode.SameAsSource, "Ordner der Ausgangsrechnung"),
        new(OutputLocationMode.DefaultDirectory, "Fester Standardordner"),
        new(OutputLocationMode.LastUsed, "Zuletzt verwendeter Ausgabeordner")
    ];

    public IReadOnlyList<FilterOption<AfterSuccessAction>> AfterSuccessOptions { get; } =
    [
        new(AfterSuccessAction.ShowResult, "Ergebnis anzeigen"),
        new(AfterSuccessAction.OpenOutputFolder, "Ergebnis anzeigen und Ausgabeordner öffnen"),
        new(AfterSuccessAction.ShowFileInExplorer, "Ergebnis anzeigen und Datei im Explorer markieren")
    ];

    public IReadOnlyList<FilterOption<ExistingFileBehavior>> ExistingFileOptions { get; } =
    [
        new(ExistingFileBehavior.Ask, "Nachfragen (Ersetzen, neuer Name oder Abbrechen)"),
        new(ExistingFileBehavior.CreateUniqueName, "Automatisch neuen Dateinamen wählen")
    ];

    /// <summary>
    /// Values are days; the value 0 is paired with the unlimited label rather than meaning zero
    /// days.
    /// </summary>
    public IReadOnlyList<FilterOption<int>> RetentionOptions { get; } =
    [
        new(30, "30 Tage"),
        new(90, "90 Tage"),
        new(180, "6 Monate"),
        new(365, "1 Jahr"),
        new(730, "2 Jahre"),
        new(3650, "10 Jahre"),
        new(0, "Unbegrenzt")
    ];

    /// <param name="navigate">The shell's navigation callback.</param>
    public SettingsViewModel(
        SettingsService settings,
        IThemeService theme,
        IDialogService dialogs,
        IFilePickerService filePicker,
        IShellService shell,
        INotificationService notifications,
        IAppLogger logger,
        AppDataPaths paths,
        HistoryViewModel history,
        LicenseViewModel license,
        System.Action<AppPage> navigate)
    {
        _settings = settings;
        _theme = theme;
        _dialogs = dialogs;
        _filePicker = filePicker;
        _shell = shell;
        _notifications = notifications;
        _paths = paths;

        History = history;
        License = license;

        // The navigate callback is captured in the lambdas, so each command sends the shell to one
        // fixed page.
        BrowseDefaultOutputDirectoryCommand = new RelayCommand(BrowseDefaultOutputDirectory);
        OpenDataFolderCommand = new RelayCommand(OpenDataFolder);
        OpenLicensePageCommand = new RelayCommand(() => navigate(AppPage.License));
        OpenAboutPageCommand = new RelayCommand(() => navigate(AppPage.About));
    }

    public HistoryViewModel History { get; }
    public LicenseViewModel License { get; }

    /// <summary>
    /// Re-read from the service on each access rather than cached here, so getters reflect whatever
    /// the service holds after Update.
    /// </summary>
    private AppSettings Current => _settings.Current;

    public bool IsDarkTheme
    {
        // Any theme other than Dark reads as false, and setting false applies Light.
        get => Current.Theme == AppTheme.Dark;
        set => ApplyTheme(value ? AppTheme.Dark : AppTheme.Light);
    }

    /// <summary>
    /// Saves only when the theme differs, but always applies it and raises IsDarkTheme. Calling it
    /// with the unchanged theme therefore refreshes the visuals without writing settings.
    /// </summary>
    public void ApplyTheme(AppTheme theme)
    {
        if (Current.Theme != theme)
        {
            Save(s => s.Theme = theme);
        }

        _theme.Apply(theme);
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    public OutputLocationMode OutputLocation
    {
        get => Current.OutputLocation;
        set
        {
            Save(s => s.OutputLocation = value);
            // IsDefaultDirectoryMode is derived from OutputLocation, so both must be raised or the
            // default-folder controls would not update.
            OnPropertiesChanged(nameof(OutputLocation), nameof(IsDefaultDirectoryMode));
        }
    }

    public bool IsDefaultDirectoryMode => OutputLocation == OutputLocationMode.DefaultDirectory;

    public string? DefaultOutputDirectory
    {
        get => Current.DefaultOutputDirectory;
        set
        {
            // Blank or whitespace input is stored as null, otherwise trimmed; for example "
            // D:\Out " is saved as "D:\Out".
            Save(s => s.DefaultOutputDirectory = string.IsNullOrWhiteSpace(value) ? null : value.Trim());
            OnPropertyChanged(nameof(DefaultOutputDirectory));
        }
    }

    public AfterSuccessAction AfterSuccess
    {
        get => Current.AfterSuccess;
        set
        {
            Save(s => s.AfterSuccess = value);
            OnPropertyChanged(nameof(AfterSuccess));
        }
    }

    public bool RememberLastDirectories
    {
        get => Current.RememberLastDirectories;
        set
        {
            Save(s =>
            {
                s.RememberLastDirectories = value;

                // Turning the option off clears all three remembered directories in the same
                // update; turning it back on does not restore them.
                if (!value)
                {
                    s.LastInvoiceDirectory = null;
                    s.LastPdfDirectory = null;
                    s.LastOutputDirectory = null;
                }
            });
            OnPropertyChanged(nameof(RememberLastDirectories));
        }
    }

    public bool DeleteSourcesAfterSuccess
    {
        get => Current.DeleteSourcesAfterSuccess;
        set
        {
            // Returning on an unchanged value keeps a binding that re-sends the same value from
            // triggering the dialog or the warning again.
            if (value == Current.DeleteSourcesAfterSuccess)
            {
                return;
            }

            // The dialog appears only when enabling and the warning was never acknowledged. On
            // refusal nothing is saved, and the change event makes the checkbox reread the stored
            // false.
            if (value && !Current.DeleteWarningAcknowledged && !ConfirmDeletionActivation())
            {
                OnPropertyChanged(nameof(DeleteSourcesAfterSuccess));
                return;
            }

            Save(s =>
            {
                s.DeleteSourcesAfterSuccess = value;

                if (value)
                {
                    // The acknowledgement is saved together with enabling, so later activations
                    // skip the dialog; disabling leaves it set.
                    s.DeleteWarningAcknowledged = true;
                }
            });
            OnPropertyChanged(nameof(DeleteSourcesAfterSuccess));

            // The warning notification follows each enabling, after the save attempt.
            if (value)
            {
                _notifications.Notify(
                    "Löschfunktion aktiviert. Quelldateien werden nach erfolgreicher Verarbeitung in den Papierkorb verschoben.",
                    NotificationKind.Warning);
            }
        }
    }

    /// <summary>
    /// Explains the consequences of automatic deletion and requires explicit acknowledgement.
    /// </summary>
    private bool ConfirmDeletionActivation()
    {
        // CheckboxRequiredForPrimary ties the primary button to the acknowledgement checkbox shown
        // in the dialog.
        var response = _dialogs.Show(new DialogRequest
        {
            Title = "Ursprungsdateien automatisch löschen?",
            Kind = DialogKind.Warning,
            Message = "Wenn Sie diese Funktion aktivieren, werden nach jeder erfolgreichen Verarbeitung die "
                + "ursprüngliche XRechnung und alle neu hinzugefügten PDF-Dateien an ihrem ursprünglichen "
                + "Speicherort gelöscht (bevorzugt in den Windows-Papierkorb verschoben). Gelöscht wird nur, wenn alle "
                + "folgenden Bedingungen erfüllt sind:",
            Items =
            [
                "Die neue XRechnung wurde erfolgreich geschrieben.",
                "Die neue Datei wurde erneut geöffnet und vollständig gelesen.",
                "Alle vorgesehenen Anhänge sind byte-genau enthalten.",
                "Die Validierungsprüfungen (XML, Struktur, Anhänge, Schema) waren erfolgreich.",
                "Die Ausgabedatei ist mit keiner Quelldatei identisch.",
                "Ist der Papierkorb nicht verfügbar, wird nie stillschweigend endgültig gelöscht."
            ],
            CheckboxText = "Ich habe verstanden, dass die Ursprungsdateien nach erfolgreicher Verarbeitung gelöscht werden.",
            CheckboxRequiredForPrimary = true,
            Buttons =
            [
                new DialogButton("Löschfunktion aktivieren", "yes", IsPrimary: true, IsSecure: true),
                new DialogButton("Abbrechen", "cancel", IsCancel: true)
            ]
        });

        // Only the "yes" button together with a ticked checkbox counts as consent; every other
        // response yields false.
        return response.Is("yes") && response.CheckboxChecked;
    }

    public bool ConfirmBeforeDelete
    {
        get => Current.ConfirmBeforeDelete;
        set
        {
            Save(s => s.ConfirmBeforeDelete = value);
            OnPropertyChanged(nameof(ConfirmBeforeDelete));
        }
    }

    public ExistingFileBehavior ExistingOutputFile
    {
        get => Current.ExistingOutputFile;
        set
        {
            Save(s => s.ExistingOutputFile = value);
            OnPropertyChanged(nameof(ExistingOutputFile));
        }
    }

    public int MaxAttachmentSizeMb
    {
        get => Current.MaxAttachmentSizeMb;
        set
        {
            // No range check happens here; the number goes to the settings exactly as entered, as
            // with the other size limits below.
            Save(s => s.MaxAttachmentSizeMb = value);
            OnPropertyChanged(nameof(MaxAttachmentSizeMb));
        }
    }

    public int MaxOutputSizeMb
    {
        get => Current.MaxOutputSizeMb;
        set
        {
            Save(s => s.MaxOutputSizeMb = value);
            OnPropertyChanged(nameof(MaxOutputSizeMb));
        }
    }

    public int SizeWarningMb
    {
        get => Current.SizeWarningMb;
        set
        {
            Save(s => s.SizeWarningMb = value);
            OnPropertyChanged(nameof(SizeWarningMb));
        }
    }

    public bool HistoryEnabled
    {
        get => Current.HistoryEnabled;
        set
        {
            if (value == Current.HistoryEnabled)
            {
                return;
            }

            // Confirmation is asked only when disabling; enabling saves directly. Refusal raises
            // the change without saving, so the toggle reverts to enabled.
            if (!value && !_dialogs.Confirm(
                    "Protokollierung deaktivieren?",
                    "Neue Verarbeitungen werden dann nicht mehr im Verarbeitungsverlauf erfasst. "
                        + "Für die Nachvollziehbarkeit Ihrer Rechnungsbearbeitung (z. B. im Rahmen einer Verfahrensdokumentation) "
                        + "wird empfohlen, die Protokollierung aktiviert zu lassen. Der vorhandene Verlauf bleibt erhalten.",
                    "Deaktivieren",
                    cancel: "Abbrechen"))
            {
                OnPropertyChanged(nameof(HistoryEnabled));
                return;
            }

            Save(s => s.HistoryEnabled = value);
            OnPropertyChanged(nameof(HistoryEnabled));
        }
    }

    public int HistoryRetentionDays
    {
        get => Current.HistoryRetentionDays;
        set
        {
            // Receives one of the RetentionOptions values, where 0 stands for the unlimited
            // choice.
            Save(s => s.HistoryRetentionDays = value);
            OnPropertyChanged(nameof(HistoryRetentionDays));
        }
    }

    public bool HistoryStoreChecksums
    {
        get => Current.HistoryStoreChecksums;
        set
        {
            Save(s => s.HistoryStoreChecksums = value);
            OnPropertyChanged(nameof(HistoryStoreChecksums));
        }
    }

    /// <summary>The data folder shown to the user.</summary>
    public string DataFolder => _paths.Root;

    public RelayCommand BrowseDefaultOutputDirectoryCommand { get; }
    public RelayCommand OpenDataFolderCommand { get; }
    public RelayCommand OpenLicensePageCommand { get; }
    public RelayCommand OpenAboutPageCommand { get; }

    private void BrowseDefaultOutputDirectory()
    {
        // The picker starts at the current default directory; a null result (no folder chosen)
        // leaves all settings untouched.
        var picked = _filePicker.PickFolder("Standard-Ausgabeordner wählen", DefaultOutputDirectory);
        if (picked is not null)
        {
            DefaultOutputDirectory = picked;
            // Picking a folder also switches the mode to DefaultDirectory so the choice takes
            // effect. These are two separate saves, each raising its own change events.
            if (OutputLocation != OutputLocationMode.DefaultDirectory)
            {
                OutputLocation = OutputLocationMode.DefaultDirectory;
            }
        }
    }

    private void OpenDataFolder()
    {
        try
        {
            // The folder is created first, so opening works even before anything has been written
            // to it.
            _paths.EnsureCreated();
            _shell.OpenFolder(_paths.Root);
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or System.InvalidOperationException)
        {
            _notifications.Notify("Der Datenordner konnte nicht geöffnet werden.", NotificationKind.Error);
        }
    }

    /// <summary>
    /// Funnels every settings write through SettingsService.Update. A false result shows one
    /// generic error, and callers still raise their change events, so getters then show whatever
    /// Current holds.
    /// </summary>
    private void Save(System.Action<AppSettings> change)
    {
        if (!_settings.Update(change))
        {
            _notifications.Notify(
                "Die Einstellungen konnten nicht gespeichert werden (siehe Protokoll).",
                NotificationKind.Error);
        }
    }
}
