namespace XRechnung.Licensing.InstallationIdentity;

/// <summary>
/// Installations-ID und ihre Herkunft.
/// </summary>
/// <param name="Id">Installations-ID im Format <c>XRPE-XXXX-XXXX-XXXX-XXXX</c> (Großschrift).</param>
/// <param name="Source">Herkunft der ID.</param>
public sealed record InstallationIdInfo(string Id, InstallationIdSource Source);
