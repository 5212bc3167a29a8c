namespace XRechnung.Suite.Persistence;

/// <summary>Wie eine gespeicherte Datei geladen wurde.</summary>
public enum StoreLoadState
{
    /// <summary>Normal geladen.</summary>
    Loaded,

    /// <summary>Keine Datei vorhanden; Vorgaben verwendet.</summary>
    Missing,

    /// <summary>Die Datei war beschädigt, wurde beiseitegelegt und durch Vorgaben ersetzt.</summary>
    Recovered,

    /// <summary>Die Datei war beschädigt und konnte nicht beiseitegelegt werden; Vorgaben verwendet.</summary>
    RecoveryFailed
}
