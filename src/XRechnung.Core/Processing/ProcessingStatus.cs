namespace XRechnung.Core.Processing;

/// <summary>Abschnitt des Verarbeitungsablaufs (für den Fortschritt).</summary>
public enum ProcessingPhase
{
    Preparing,
    Embedding,
    VerifyingIntegrity,
    ValidatingSchema,
    Saving,
    Completed
}

/// <summary>Ergebnis eines Verarbeitungslaufs.</summary>
public enum ProcessingStatus
{
    Success,
    SuccessWithWarnings,
    Failed,
    Cancelled,
    DuplicateSkipped
}
