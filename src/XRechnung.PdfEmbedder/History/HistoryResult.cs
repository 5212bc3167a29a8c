namespace XRechnung.PdfEmbedder.History;

/// <summary>Overall result of a recorded run.</summary>
public enum HistoryResult
{
    Success = 0,
    SuccessWithWarnings = 1,
    /// <summary>
    /// Also the fallback for any processing status not matched explicitly.
    /// </summary>
    Failed = 2,
    Cancelled = 3,
}
