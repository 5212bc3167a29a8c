namespace XRechnung.Licensing.ClockIntegrity;

/// <summary>
/// Persistent storage for the last observed UTC time, used to detect
/// potential clock rollback between application starts.
/// </summary>
public interface IClockStateStore
{
    /// <summary>
    /// Loads the last observed UTC time from storage.
    /// </summary>
    /// <returns>
    /// The last observed time, or <c>null</c> when no previous observation
    /// exists.
    /// </returns>
    DateTimeOffset? LoadLastSeen();

    /// <summary>
    /// Persists the specified UTC time as the last observed time.
    /// </summary>
    /// <param name="value">The UTC time to store.</param>
    void SaveLastSeen(DateTimeOffset value);
}
