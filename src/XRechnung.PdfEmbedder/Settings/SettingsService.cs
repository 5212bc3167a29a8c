using System.Text.Json;
using System.Text.Json.Serialization;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Persistence;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Storage;

namespace XRechnung.PdfEmbedder.Settings;

/// <summary>Die Einstellungen des Programms mit ihren Vorgaben.</summary>
public sealed class AppSettings
{
    public AppTheme Theme { get; set; } = AppTheme.Light;

    public OutputLocationMode OutputLocation { get; set; } = OutputLocationMode.SameAsSource;

    public string? DefaultOutputDirectory { get; set; }

    public AfterSuccessAction AfterSuccess { get; set; } = AfterSuccessAction.ShowResult;

    public bool RememberLastDirectories { get; set; } = true;

    public string? LastInvoiceDirectory { get; set; }

    public string? LastPdfDirectory { get; set; }

    public string? LastOutputDirectory { get; set; }

    public bool DeleteSourcesAfterSuccess { get; set; }

    public bool DeleteWarningAcknowledged { get; set; }

    public bool ConfirmBeforeDelete { get; set; } = true;

    public ExistingFileBehavior ExistingOutputFile { get; set; } = ExistingFileBehavior.Ask;

    public int MaxAttachmentSizeMb { get; set; } = 10;

    public int MaxOutputSizeMb { get; set; } = 20;

    /// <summary>Ab dieser Größe der neuen XRechnung erscheint ein Hinweis; 0 = aus.</summary>
    public int SizeWarningMb { get; set; } = 15;

    public bool HistoryEnabled { get; set; } = true;

    /// <summary>Aufbewahrung des Verlaufs in Tagen; 0 = unbegrenzt.</summary>
    public int HistoryRetentionDays { get; set; } = 365;

    public bool HistoryStoreChecksums { get; set; } = true;
}

/// <summary>
/// Lädt und speichert die Einstellungen als JSON-Datei. Eine beschädigte Datei wird beiseitegelegt
/// und durch die Vorgaben ersetzt.
/// </summary>
public sealed class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly string _path;
    private readonly IAppLogger _logger;

    public SettingsService(string path, IAppLogger logger)
    {
        _path = path;
        _logger = logger;
        (Current, LoadState) = Load();
    }

    /// <summary>Die gespeicherten Einstellungen; nach jeder Änderung neu lesen.</summary>
    public AppSettings Current { get; private set; }

    public StoreLoadState LoadState { get; }

    /// <summary>Wird nach jeder gespeicherten Änderung ausgelöst.</summary>
    public event EventHandler? Changed;

    /// <summary>Ändert die Einstellungen und speichert sie; <c>false</c>, wenn das Speichern fehlschlug (die Einstellungen bleiben dann unverändert).</summary>
    public bool Update(Action<AppSettings> change)
    {
        var updated = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(Current, Options), Options)!;
        change(updated);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(updated, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error("Einstellungen konnten nicht gespeichert werden.", ex);
            return false;
        }

        Current = updated;
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private (AppSettings, StoreLoadState) Load()
    {
        if (!File.Exists(_path))
        {
            return (new AppSettings(), StoreLoadState.Missing);
        }

        try
        {
            return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Options) ?? throw new JsonException("Leere Einstellungen."), StoreLoadState.Loaded);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Einstellungsdatei beschädigt oder nicht lesbar; es gelten die Vorgaben.", ex);
        }

        try
        {
            // The damaged file is kept beside the new one for inspection.
            File.Move(_path, $"{_path}.defekt-{DateTime.Now:yyyyMMdd-HHmmss}", overwrite: true);
            return (new AppSettings(), StoreLoadState.Recovered);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error("Beschädigte Einstellungsdatei konnte nicht beiseitegelegt werden.", ex);
            return (new AppSettings(), StoreLoadState.RecoveryFailed);
        }
    }
}
