namespace XRechnung.Licensing.InstallationIdentity;

/// <summary>
/// Installations-ID der Rechnerinstallation.
/// </summary>
public sealed class InstallationIdProvider
{
    private readonly IMachineIdentitySource _machineIdentity;
    private readonly IInstallationIdStore _fallbackStore;
    /// <summary>
    /// The ID is resolved once per instance. Later changes to the machine key or the store are not
    /// seen.
    /// </summary>
    private InstallationIdInfo? _cached;

    /// <summary>Initialisiert eine neue Instanz.</summary>
    /// <param name="machineIdentity">Quelle des stabilen Geräte-Schlüssels.</param>
    /// <param name="fallbackStore">Ablage für die Ausweich-ID ohne Geräte-Schlüssel.</param>
    public InstallationIdProvider(IMachineIdentitySource machineIdentity, IInstallationIdStore fallbackStore)
    {
        _machineIdentity = machineIdentity;
        _fallbackStore = fallbackStore;
    }

    /// <summary>
    /// Liefert die Installations-ID dieser Rechnerinstallation.
    /// </summary>
    /// <remarks>
    /// Ist ein Geräte-Schlüssel verfügbar, wird die ID daraus abgeleitet. Andernfalls
    /// wird eine gespeicherte Ausweich-ID verwendet oder eine zufällige ID erzeugt
    /// und gespeichert.
    /// </remarks>
    /// <returns>Die ID und ihre Herkunft.</returns>
    public InstallationIdInfo GetInstallationId()
    {
        if (_cached is not null)
        {
            return _cached;
        }

        // A machine identifier takes priority. Once one becomes available, any stored fallback ID
        // is ignored and the ID changes.
        var machineIdentifier = _machineIdentity.TryGetMachineIdentifier();
        if (!string.IsNullOrWhiteSpace(machineIdentifier))
        {
            _cached = new InstallationIdInfo(InstallationIdFormat.FromMachineIdentifier(machineIdentifier), InstallationIdSource.MachineBound);
            return _cached;
        }

        var stored = _fallbackStore.Load();
        // A stored value that fails format or check-digit validation is ignored and replaced by a
        // new random ID.
        if (stored is not null && InstallationIdFormat.TryNormalize(stored, out var normalized, out _))
        {
            _cached = new InstallationIdInfo(normalized, InstallationIdSource.Stored);
            return _cached;
        }

        var random = InstallationIdFormat.CreateRandom();
        // The ID is saved before it is cached, so the next start reuses it. If Save throws,
        // nothing is cached.
        _fallbackStore.Save(random);
        _cached = new InstallationIdInfo(random, InstallationIdSource.Stored);
        return _cached;
    }
}
