namespace XRechnung.Core.Validation;

/// <summary>Ergebnis einer einzelnen Prüfung.</summary>
public enum CheckStatus
{
    NotRun,
    Passed,
    Warning,
    Failed
}
