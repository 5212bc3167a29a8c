namespace XRechnung.Licensing.InstallationIdentity;

/// <summary>
/// Persistent storage for the installation ID.
/// </summary>
public interface IInstallationIdStore
{
    /// <summary>
    /// Load the stored installation ID.
    /// </summary>
    /// <returns>
    /// The installation ID, or <c>null</c> when no ID has been stored yet.
    /// </returns>
    string? Load();

    /// <summary>
    /// Persist the specified installation ID.
    /// </summary>
    /// <param name="installationId">The installation ID to store.</param>
    void Save(string installationId);
}
