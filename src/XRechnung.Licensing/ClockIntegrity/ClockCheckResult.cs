namespace XRechnung.Licensing.ClockIntegrity;

/// <summary>
/// Result of a clock integrity check.
/// </summary>
/// <param name="RollbackDetected"><c>true</c> when the current time is earlier
/// than the last observed timestamp minus the tolerance, indicating a potential
/// clock rollback.</param>
/// <param name="LastSeenUtc">The last recorded observed time, or <c>null</c> when
/// no previous observation exists.</param>
public sealed record ClockCheckResult(
    bool RollbackDetected,
    DateTimeOffset? LastSeenUtc);
