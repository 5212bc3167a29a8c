namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>Persists the per-tool trial usage record.</summary>
public interface ITrialUsageStore
{
    /// <summary>
    /// The record is an opaque string, and this interface does not interpret it.
    /// </summary>
    string? Read();

    void Write(string value);
}
