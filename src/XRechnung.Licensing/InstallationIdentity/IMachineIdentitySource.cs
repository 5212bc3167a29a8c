namespace XRechnung.Licensing.InstallationIdentity;

/// <summary>
/// Source of a machine-specific OS identifier.
/// </summary>
public interface IMachineIdentitySource
{
    /// <summary>
    /// Read the machine identifier from the underlying OS source.
    /// </summary>
    /// <returns>The machine identifier, or <c>null</c> if unavailable.</returns>
    string? TryGetMachineIdentifier();
}
