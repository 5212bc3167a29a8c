namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Checking state of one attachment card.</summary>
public enum AttachmentStatus
{
    /// <summary>
    /// Initial state while the card's file is still being examined.
    /// </summary>
    Checking,
    Ready,
    Rejected,
}
