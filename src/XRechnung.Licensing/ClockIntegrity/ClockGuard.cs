namespace XRechnung.Licensing.ClockIntegrity;

/// <summary>
/// Detects potential system clock rollback by comparing the current time
/// against the last recorded observed time in persistent storage.
/// </summary>
/// <remarks>
/// <para>
/// Does not use file system timestamps - all comparisons are based on
/// monotonically increasing observed times between application starts.
/// </para>
/// </remarks>
public sealed class ClockGuard
{
    /// <summary>
    /// Default tolerance for rollback detection, accounting for
    /// timezone changes and seasonal time adjustments.
    /// </summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromHours(48);

    private readonly IClockStateStore _store;
    private readonly TimeSpan _tolerance;

    /// <summary>
    /// Initializes a new instance of the <see cref="ClockGuard"/> class.
    /// </summary>
    /// <param name="store">Persistent storage for the last observed time.</param>
    /// <param name="tolerance">Rollback tolerance window. Defaults to 48 hours when not specified.</param>
    public ClockGuard(IClockStateStore store, TimeSpan? tolerance = null)
    {
        _store = store;
        _tolerance = tolerance ?? DefaultTolerance;
    }

    /// <summary>
    /// Checks whether the current time indicates a clock rollback.
    /// </summary>
    /// <param name="nowUtc">The current UTC time.</param>
    /// <returns>
    /// A <see cref="ClockCheckResult"/> with the rollback status and the
    /// last observed time from storage.
    /// </returns>
    public ClockCheckResult Check(DateTimeOffset nowUtc)
    {
        var lastSeen = _store.LoadLastSeen();

        // Only a setback beyond the tolerance counts. With 48 hours and a last seen time of day 3
        // 12:00, day 1 12:00 passes but day 1 11:59 is flagged. Nothing is saved on rollback, so
        // the stored time stays.
        if (lastSeen is not null && nowUtc < lastSeen.Value - _tolerance)
        {
            return new ClockCheckResult(RollbackDetected: true, LastSeenUtc: lastSeen);
        }

        // The stored time only moves forward, so earlier times within the tolerance never lower
        // it.
        if (lastSeen is null || nowUtc > lastSeen.Value)
        {
            _store.SaveLastSeen(nowUtc);
        }

        // Reports the previously stored time, not nowUtc.
        return new ClockCheckResult(RollbackDetected: false, LastSeenUtc: lastSeen);
    }
}
