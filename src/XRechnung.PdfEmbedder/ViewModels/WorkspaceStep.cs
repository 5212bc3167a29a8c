namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Workspace steps 1–3.</summary>
public enum WorkspaceStep
{
    /// <summary>
    /// Values start at 1 so they match the displayed step numbers.
    /// </summary>
    SelectInvoice = 1,
    AddAttachments = 2,
    CreateInvoice = 3,
}

/// <summary>Visual state of one numbered step heading.</summary>
public enum StepState
{
    Upcoming,
    Current,
    Completed,
}
