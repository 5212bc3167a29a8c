using XRechnung.Core.Processing;
using XRechnung.PdfEmbedder.ViewModels;

namespace XRechnung.PdfEmbedder.Settings;

/// <summary>What happens to the output folder after a successful job.</summary>
public enum AfterSuccessAction
{
    ShowResult,
    OpenOutputFolder,
    ShowFileInExplorer,
}

/// <summary>Where a new output file is written.</summary>
public enum OutputLocationMode
{
    SameAsSource,
    DefaultDirectory,
    LastUsed,
}

/// <summary>What the job does when the planned output file already exists.</summary>
public enum ExistingFileBehavior
{
    Ask,
    /// <summary>
    /// The only alternative to asking. No member here overwrites an existing file silently.
    /// </summary>
    CreateUniqueName,
}
