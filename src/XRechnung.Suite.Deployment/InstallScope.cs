namespace XRechnung.Suite.Deployment;

/// <summary>Installationsumfang: für alle Benutzer des Geräts oder nur für den aktuellen Benutzer.</summary>
public enum InstallScope
{
    /// <summary>
    /// Machine is 0, so it is the default of an unset InstallScope.
    /// </summary>
    Machine = 0,
    User = 1,
}
