namespace XRechnung.PdfEmbedder;

/// <summary>
/// Die Dateien des Programms im Datenordner <c>%LOCALAPPDATA%\XRechnung PDF Embedder</c>
/// (der Ordner, den die Deinstallation auf Wunsch entfernt) und die zweite Ablage des Zählers der
/// Testversion unter <c>%APPDATA%\XRechnung PDF Embedder</c>.
/// </summary>
public sealed class AppDataPaths(string root, string roamingRoot)
{
    /// <summary>Name des Datenordners unter LocalApplicationData.</summary>
    public const string FolderName = "XRechnung PDF Embedder";

    /// <summary>Der Datenordner dieses Benutzers.</summary>
    public AppDataPaths()
        : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName))
    {
    }

    public string Root { get; } = root;

    public string SettingsFile => Path.Combine(Root, "settings.json");

    public string HistoryFile => Path.Combine(Root, "history.jsonl");

    public string TrialUsageFile => Path.Combine(Root, "trial.json");

    public string RoamingTrialUsageFile => Path.Combine(roamingRoot, "trial.json");

    public string LogFile => Path.Combine(Root, "Protokoll", "xrpe.log");

    public string LicenseFile => Path.Combine(Root, "license" + XRechnung.Licensing.LicenseModels.LicenseFileFormat.FileExtension);

    public string ClockStateFile => Path.Combine(Root, "clock.dat");

    public string InstallationIdFallbackFile => Path.Combine(Root, "installation-id.txt");

    public void EnsureCreated() => Directory.CreateDirectory(Root);
}
