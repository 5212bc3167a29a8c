/*
 * Builds every page view model from one AppServices bundle and gives them a single shared
 * NotificationCenter, so messages from any page reach one place. Page switches go through
 * Navigate, which prepares the target page before changing CurrentPage. The CurrentPage setter
 * then re-raises the five page flags that views bind to. The theme flag is forwarded from the
 * settings view model and kept in sync by re-raising its change event. InitializeAsync is meant to
 * run once after construction: it applies the theme, refreshes the license, prunes history, posts
 * startup warnings and hands any existing startup files to the workspace.
 */
using XRechnung.PdfEmbedder.Services;
using XRechnung.Core.Common;
using XRechnung.Core.Processing;
using XRechnung.Core.Validation;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Presentation;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Persistence;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Presentation;
using XRechnung.Suite.Storage;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Haupt-ViewModel: Navigation zwischen Arbeitsbereich, Verlauf, Lizenz, Einstellungen und Über.</summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly AppServices _services;
    private AppPage _currentPage;

    public MainViewModel(AppServices services)
    {
        _services = services;
        Notifications = new NotificationCenter();
        // License is built before Workspace. The import callback below reads License only when it
        // is invoked, and it first switches to the license page so the import runs with that page
        // shown.
        License = new LicenseViewModel(services.License, services.Trial, services.Dialogs, services.FilePicker, services.Clipboard, Notifications);
        // Workspace and Settings receive Navigate as a delegate, so they can switch pages without
        // holding a reference to this class.
        Workspace = new WorkspaceViewModel(
            new WorkspaceDependencies
            {
                Dialogs = services.Dialogs,
                FilePicker = services.FilePicker,
                Shell = services.Shell,
                Clipboard = services.Clipboard,
                Notifications = Notifications,
                Settings = services.Settings,
                License = services.License,
                Trial = services.Trial,
                History = services.History,
                Deletion = services.Deletion,
                Logger = services.Logger,
                FileCommitter = services.FileCommitter,
                ImportLicenseFile = path => { Navigate(AppPage.License); License.ImportFromPath(path); },
            },
            Navigate);
        History = new HistoryViewModel(services.History, services.Dialogs, services.FilePicker, services.Shell, Notifications, services.Clock, services.Logger);
        Settings = new SettingsViewModel(services.Settings, services.Theme, services.Dialogs, services.FilePicker, services.Shell, Notifications, services.Logger, services.Paths, History, License, Navigate);
        About = new AboutViewModel(services.AppVersion, services.Vendor, services.Terms);

        NavigateCommand = new RelayCommand<AppPage>(Navigate);
        // Only Settings.IsDarkTheme is flipped here. The handler below re-raises IsDarkTheme on
        // this object, because that property just forwards and would otherwise never notify its
        // bindings.
        ToggleThemeCommand = new RelayCommand(() => Settings.IsDarkTheme = !Settings.IsDarkTheme);
        Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SettingsViewModel.IsDarkTheme)) OnPropertyChanged(nameof(IsDarkTheme));
        };
    }

    public NotificationCenter Notifications { get; }
    public WorkspaceViewModel Workspace { get; }
    public HistoryViewModel History { get; }
    public LicenseViewModel License { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }

    public RelayCommand<AppPage> NavigateCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }

    public string ProductName => "XRechnung PDF Embedder";
    public string Version => _services.AppVersion;
    public bool IsDarkTheme => Settings.IsDarkTheme;

    public AppPage CurrentPage
    {
        get => _currentPage;
        private set
        {
            // SetProperty reports a change only when the value differs, so navigating to the page
            // already shown raises no flag events.
            if (SetProperty(ref _currentPage, value))
                OnPropertiesChanged(nameof(IsWorkspacePage), nameof(IsHistoryPage), nameof(IsLicensePage), nameof(IsSettingsPage), nameof(IsAboutPage));
        }
    }

    public bool IsWorkspacePage => CurrentPage == AppPage.Workspace;
    public bool IsHistoryPage => CurrentPage == AppPage.History;
    public bool IsLicensePage => CurrentPage == AppPage.License;
    public bool IsSettingsPage => CurrentPage == AppPage.Settings;
    public bool IsAboutPage => CurrentPage == AppPage.About;

    public void Navigate(AppPage page)
    {
        // Preparation runs before CurrentPage changes, so the page has its data when it becomes
        // visible. It runs even when the page is already current.
        if (page == AppPage.History) History.EnsureLoaded();
        if (page == AppPage.License) _services.License.Evaluate();
        CurrentPage = page;
    }

    public async Task InitializeAsync(IReadOnlyList<string> startupFiles)
    {
        _services.Theme.Apply(_services.Settings.Current.Theme);
        _services.License.Refresh();
        // ApplyRetention returns the number of removed entries, and a log line is written only
        // when at least one was removed.
        int purged = _services.History.ApplyRetention();
        if (purged > 0) _services.Logger.Info($"Verlauf: {purged} Einträge gemäß Aufbewahrungsfrist entfernt.");
        // A recovered file and a failed recovery both produce the same warning text.
        if (_services.Settings.LoadState is StoreLoadState.Recovered or StoreLoadState.RecoveryFailed)
            Notifications.Notify("Die Einstellungsdatei war beschädigt und wurde wiederhergestellt.", NotificationKind.Warning);
        if (!_services.License.State.AllowsProcessing)
        {
            // The wording depends on whether the trial can still be used. The message is shown
            // only when the license state forbids processing.
            Notifications.Notify(_services.Trial.IsAvailable
                ? $"{_services.License.State.Title} – Testversion: {_services.Trial.RemainingText} mit Wasserzeichen möglich."
                : $"{_services.License.State.Title} – die Testversion ist aufgebraucht. Rechnungen können geprüft, aber erst mit gültiger Lizenz erstellt werden.",
                NotificationKind.Warning);
        }

        // Paths that no longer exist are dropped silently. ConfigureAwait(true) resumes on the
        // captured context, so the workspace continues on the UI thread.
        var files = startupFiles.Where(File.Exists).ToList();
        if (files.Count > 0)
            await Workspace.HandleDroppedFilesAsync(files).ConfigureAwait(true);
    }
}
