using System.Reflection;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.PdfEmbedder.ViewModels;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Platform;

namespace XRechnung.PdfEmbedder;

/// <summary>
/// Setzt die Dienste des Programms aus den echten Klassen zusammen; die Oberfläche übergibt nur
/// ihre Dialog-, Datei-, Explorer-, Zwischenablage- und Theme-Dienste.
/// </summary>
public static class AppServicesFactory
{
    /// <summary>Hersteller (Anzeige und Setup).</summary>
    public const string Vendor = "XRechnung Suite";

    /// <param name="paths">Ablageorte; ohne Angabe die Ordner dieses Benutzers.</param>
    public static AppServices Create(
        IDialogService dialogs,
        IFilePickerService filePicker,
        IShellService shell,
        IClipboardService clipboard,
        IThemeService theme,
        AppDataPaths? paths = null)
    {
        paths ??= new AppDataPaths();
        paths.EnsureCreated();
        var logger = new FileAppLogger(paths.LogFile);
        var clock = new SystemClock();
        var settings = new SettingsService(paths.SettingsFile, logger);
        // No key is integrated into this build; only a key appended to the executable counts.
        var license = new LicenseService(new ProductKeyProvider(() => null, Environment.ProcessPath), new WindowsMachineIdentity(), paths, clock, logger);
        var trial = new TrialService(
            [new FileTrialUsageStore(paths.TrialUsageFile), new FileTrialUsageStore(paths.RoamingTrialUsageFile)],
            () => license.InstallationId.Id,
            logger);
        var version = typeof(AppServicesFactory).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";

        return new AppServices
        {
            Dialogs = dialogs,
            FilePicker = filePicker,
            Shell = shell,
            Clipboard = clipboard,
            Theme = theme,
            Settings = settings,
            License = license,
            Trial = trial,
            History = new HistoryRecorder(new HistoryStore(paths.HistoryFile, logger), settings, new EnvironmentInfo(), clock, logger, version),
            Deletion = new SourceDeletionService(new DesktopRecycleBin()),
            Clock = clock,
            Logger = logger,
            Paths = paths,
            AppVersion = version,
            Vendor = Vendor,
        };
    }
}
