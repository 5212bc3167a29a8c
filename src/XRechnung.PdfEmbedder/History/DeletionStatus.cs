namespace XRechnung.PdfEmbedder.History;

/// <summary>What happened to the source files after a run.</summary>
public enum DeletionStatus
{
    /// <summary>
    /// PartiallyDeleted and Failed turn a successful run into SuccessWithWarnings.
    /// </summary>
    NotEnabled = 0,
    Deleted = 1,
    PartiallyDeleted = 2,
    Failed = 3,
    Skipped = 4,
    DeclinedByUser = 5,
}
