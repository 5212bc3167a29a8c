namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>
/// Top-level pages of the single-window shell.
/// </summary>
public enum AppPage
{
    /// <summary>Start page with the guided steps, invoice, attachments and creation.</summary>
    Workspace,

    /// <summary>Local event history with filters.</summary>
    History,

    /// <summary>Licence status.</summary>
    License,

    /// <summary>Settings.</summary>
    Settings,

    /// <summary>Version and local file locations.</summary>
    About,
}
