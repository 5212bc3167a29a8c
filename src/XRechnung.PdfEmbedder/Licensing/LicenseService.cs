/*
 * Loads, checks and imports a license file and publishes the resulting license state; the small
 * classes below provide the file-backed stores and machine identifiers it builds on. The
 * constructor wires an installation-ID provider and a clock guard to files under the application
 * data paths and starts in the no-license state. Refresh reads the stored file, verifies it
 * against the product key and this device's installation ID, keeps that result and then calls
 * Evaluate, which rates it against the current local date and the clock check. ImportContent
 * verifies and evaluates new content first and only saves and adopts it when processing is
 * allowed. StateChanged fires when State is replaced; Evaluate fires it only if the state differs.
 */
using System.Globalization;
using System.IO;
using System.Text;
using XRechnung.Licensing.ClockIntegrity;
using XRechnung.Licensing.InstallationIdentity;
using XRechnung.Licensing.LicenseModels;
using XRechnung.Licensing.LicenseVerification;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Storage;

namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>Ergebnis eines Lizenz-Imports.</summary>
public sealed record LicenseImportResult(bool Success, string Title, string Message, LicenseState? State = null);

/// <summary>
/// Zentrale Lizenzlogik des Dienstprogramms: verwaltet die importierte Lizenzdatei, prüft sie auf Herausgabe, Ablauf,
/// Installations-ID und Zeitmanipulation und veröffentlicht den Lizenzzustand.
/// Der Herstellerschlüssel ist ausschließlich in der Programmversion enthalten (<see cref="IPublicKeyProvider"/>) und
/// gehört nicht zu den Einstellungen.
/// </summary>
public sealed class LicenseService
{
    private readonly IPublicKeyProvider _keyProvider;
    private readonly InstallationIdProvider _installationIdProvider;
    private readonly ClockGuard _clockGuard;
    private readonly string _licenseFilePath;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Last verification of the stored or imported license, or null when there is no key, no stored
    /// file or an unreadable file. Evaluate reuses it, so Refresh or ImportContent must set it
    /// before Evaluate gives a meaningful state.
    /// </summary>
    private LicenseVerificationResult? _verification;

    public LicenseService(
        IPublicKeyProvider keyProvider,
        IMachineIdentitySource machineIdentity,
        AppDataPaths paths,
        IClock clock,
        IAppLogger logger)
    {
        _keyProvider = keyProvider;
        // The fallback store keeps the installation ID in a file in the application data folder;
        // the ID obtained through this provider is what every license is verified against.
        _installationIdProvider = new InstallationIdProvider(machineIdentity, new FileInstallationIdStore(paths.InstallationIdFallbackFile));
        _clockGuard = new ClockGuard(new FileClockStateStore(paths.ClockStateFile));
        _licenseFilePath = paths.LicenseFile;
        _clock = clock;
        _logger = logger;
        // Starting state before any Refresh; a first evaluation that yields a different state
        // therefore raises StateChanged.
        State = LicenseState.NoLicense;
    }

    /// <summary>Wird ausgelöst, wenn sich der ermittelte Lizenzzustand ändert.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Die geräteabhängige, nur lesbare Installations-ID dieses Geräts.</summary>
    public InstallationIdInfo InstallationId => _installationIdProvider.GetInstallationId();

    /// <summary>Der in der Programmversion integrierte Herstellerschlüssel; <see langword="null"/>, wenn keiner enthalten ist.</summary>
    public ProductKeyInfo? ProductKey => _keyProvider.TryGetProductKey();

    /// <summary>Ob eine Programmversion mit integriertem Herstellerschlüssel vorliegt.</summary>
    public bool IsProductKeyAvailable => ProductKey is not null;

    /// <summary>Der zuletzt ermittelte Lizenzzustand.</summary>
    public LicenseState State { get; private set; }

    /// <summary>Liest die gespeicherte Lizenz neu ein und ermittelt den Zustand. Wird beim Start und nach dem Import aufgerufen.</summary>
    public LicenseState Refresh()
    {
        var key = ProductKey;
        if (key is null)
        {
            // The cached verification is dropped, and Evaluate returns this state unchanged as
            // long as no key exists.
            _verification = null;
            State = new LicenseState(
                LicenseStatus.Invalid,
                null,
                "Kein Herstellerschlüssel",
                "Diese Programmversion enthält keinen Herstellerschlüssel und kann keine Lizenzen prüfen. Bitte installieren Sie das vom Hersteller bereitgestellte Kunden-Setup.",
                null);
            // Raised here on every call, unlike Evaluate, which raises only on a change.
            RaiseChanged();
            return State;
        }

        var content = TryReadStoredLicense();
        // A missing or unreadable stored file leaves the verification null, and that null is
        // passed on to the evaluator as is.
        _verification = content is null
            ? null
            : new LicenseVerifier(key.Key).Verify(content, InstallationId.Id);

        // An invalid result is only logged; it is still kept and handed to Evaluate, which derives
        // the displayed state from it.
        if (_verification is { IsValid: false })
        {
            _logger.Warning("Gespeicherte Lizenz ungültig: " + _verification.Message);
        }

        Evaluate();
        return State;
    }

    /// <summary>Ermittelt den Lizenzzustand mit der (nicht manipulierbaren) Systemzeit.</summary>
    public LicenseState Evaluate()
    {
        var key = ProductKey;
        if (key is null)
        {
            // Ohne Herstellerschlüssel gibt es nichts zu prüfen; ein bereits ermittelter Zustand bleibt unverändert.
            return State;
        }

        // The time goes to the clock guard as UTC but to the evaluator as a local calendar date,
        // so at 00:30 local time in UTC+1 the evaluator already sees the new day while UTC is
        // still 23:30 of the previous one.
        var nowDateTimeOffset = _clock.Now;
        var clockCheck = _clockGuard.Check(nowDateTimeOffset.ToUniversalTime());
        var state = LicenseEvaluator.Evaluate(_verification, DateOnly.FromDateTime(nowDateTimeOffset.LocalDateTime), clockCheck);
        // Comparing with the previous State keeps listeners from being notified when repeated
        // calls give the same result.
        var changed = state != State;
        State = state;
        if (changed)
        {
            RaiseChanged();
        }

        return State;
    }

    /// <summary>Übernimmt eine Lizenzdatei. Die Datei wird geprüft und erst nach erfolgreicher Prüfung gespeichert.</summary>
    public LicenseImportResult Import(string path)
    {
        string content;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return new LicenseImportResult(false, "Datei nicht gefunden", "Die Lizenzdatei wurde nicht gefunden.");
            }

            // Files over 64 KiB (65,536 bytes) are rejected before reading, so a wrongly chosen
            // large file is never loaded.
            if (info.Length > 64 * 1024)
            {
                return new LicenseImportResult(false, "Keine Lizenzdatei", "Die gewählte Datei ist keine Lizenzdatei (zu groß).");
            }

            // Only IO and access errors become a failed result below; any other exception reaches
            // the caller.
            content = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Lizenzdatei konnte nicht gelesen werden.", ex);
            return new LicenseImportResult(false, "Datei nicht lesbar", "Die Lizenzdatei konnte nicht gelesen werden. Bitte prüfen Sie, ob sie in einem anderen Programm geöffnet ist.");
        }

        return ImportContent(content);
    }

    /// <summary>Prüft und speichert den Inhalt einer Lizenzdatei.</summary>
    public LicenseImportResult ImportContent(string content)
    {
        var key = ProductKey;
        if (key is null)
        {
            return new LicenseImportResult(
                false,
                "Kein Herstellerschlüssel",
                "Diese Programmversion enthält keinen Herstellerschlüssel. Bitte installieren Sie das vom Hersteller bereitgestellte Kunden-Setup.");
        }

        // Verification binds the license to the product key and this device's installation ID; on
        // failure the stored file, the cached verification and State all stay untouched.
        var verification = new LicenseVerifier(key.Key).Verify(content, InstallationId.Id);
        if (!verification.IsValid)
        {
            return new LicenseImportResult(false, "Lizenz ungültig", verification.Message);
        }

        var nowDateTimeOffset = _clock.Now;
        var clockCheck = _clockGuard.Check(nowDateTimeOffset.ToUniversalTime());
        // Same evaluation as in Evaluate but on the new verification, so a license that verifies
        // yet whose state does not allow processing is refused, and that state is returned for
        // display.
        var state = LicenseEvaluator.Evaluate(verification, DateOnly.FromDateTime(nowDateTimeOffset.LocalDateTime), clockCheck);
        if (!state.AllowsProcessing)
        {
            return new LicenseImportResult(false, state.Title, state.Message + " Die Lizenzdatei wurde nicht übernommen.", state);
        }

        try
        {
            // The content is written only after all checks passed, so the stored file never holds
            // a license that was refused.
            AtomicFile.WriteAllText(_licenseFilePath, content, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Error("Lizenzdatei konnte nicht gespeichert werden.", ex);
            return new LicenseImportResult(false, "Speichern fehlgeschlagen", "Die Lizenz ist gültig, konnte aber nicht im Anwendungsdatenordner gespeichert werden.");
        }

        // Fields change only after a successful write, so a failed save leaves the previous
        // license in effect; Data is taken as present on a valid verification.
        _verification = verification;
        State = state;
        RaiseChanged();
        _logger.Info($"Lizenz {verification.Data!.LicenseId} importiert ({LicenseTypes.ToCode(verification.Data.LicenseType)}).");
        return new LicenseImportResult(true, "Lizenz aktiviert", state.Message, state);
    }

    private string? TryReadStoredLicense()
    {
        try
        {
            // A missing file gives null, and so does an IO or access error after logging, so
            // Refresh treats an unreadable file like having no license.
            return File.Exists(_licenseFilePath) ? File.ReadAllText(_licenseFilePath, Encoding.UTF8) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Gespeicherte Lizenz konnte nicht gelesen werden.", ex);
            return null;
        }
    }

    private void RaiseChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Speicherung der Installations-ID im Anwendungsdatenordner (Ausweich-Ablage ohne nutzergebundenen Raum).</summary>
public sealed class FileInstallationIdStore(string path) : IInstallationIdStore
{
    public string? Load()
    {
        try
        {
            // Trimming removes the line break that Save appends; a missing or unreadable file
            // gives null.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string installationId)
    {
        try
        {
            // Write failures are swallowed, so the ID may not persist into the next run.
            AtomicFile.WriteAllText(path, installationId + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nicht speicherbar – wird ignoriert.
        }
    }
}

/// <summary>Dateibasierte Speicherung des letzten Laufzeitpunkts für die Zeitmanipulationserkennung.</summary>
public sealed class FileClockStateStore(string path) : IClockStateStore
{
    public DateTimeOffset? LoadLastSeen()
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // Reads back the round-trip "O" format written by SaveLastSeen; content that does not
            // parse counts as no stored value, the same as a missing file.
            return DateTimeOffset.TryParse(
                File.ReadAllText(path).Trim(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var value)
                ? value
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SaveLastSeen(DateTimeOffset value)
    {
        try
        {
            // Converted to UTC first, so the stored text always carries a zero offset whatever the
            // caller's offset was.
            AtomicFile.WriteAllText(path, value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nicht speicherbar (z. B. schreibgeschützter Ordner) – wird ignoriert.
        }
    }
}

/// <summary>Ohne Maschinenkennung wird die Ausweich-Kennung verwendet.</summary>
public sealed class NoMachineIdentity : IMachineIdentitySource
{
    public string? TryGetMachineIdentifier() => null;
}

/// <summary>Fester Maschinenbezug.</summary>
public sealed class FixedMachineIdentity(string identifier) : IMachineIdentitySource
{
    public string? TryGetMachineIdentifier() => identifier;
}

/// <summary>Die Windows-Rechnerkennung (<c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>); ohne sie wird die Ausweich-Kennung verwendet.</summary>
public sealed class WindowsMachineIdentity : IMachineIdentitySource
{
    public string? TryGetMachineIdentifier()
    {
        // Other platforms get null without touching the registry.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process reads the same value
            // instead of the redirected 32-bit view; a missing key or a non-string value gives
            // null.
            using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
