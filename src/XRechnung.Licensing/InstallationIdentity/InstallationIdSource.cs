namespace XRechnung.Licensing.InstallationIdentity;

/// <summary>
/// Identifies the origin of the installation ID used by the application.
/// </summary>
public enum InstallationIdSource
{
    /// <summary>
    /// The ID is derived from a machine-specific OS identifier.
    /// </summary>
    MachineBound = 0,

    /// <summary>
    /// The ID is stored in persistent storage (fallback).
    /// </summary>
    Stored = 1
}
