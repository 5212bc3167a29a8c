namespace XRechnung.PdfEmbedder.Processing;

/// <summary>
/// Moves files to the operating system recycle bin.
/// </summary>
public interface IRecycleBin
{
    /// <summary>
    /// Recycles the file.
    /// </summary>
    /// <param name="path">The absolute full file path.</param>
    /// <returns>The recycle outcome.</returns>
    RecycleResult MoveToRecycleBin(string path);
}

/// <summary>Outcome of moving one file to the recycle bin.</summary>
public enum RecycleOutcome
{
    Recycled = 0,
    /// <summary>
    /// NotRecycled and Failed show up as "Nicht gelöscht" warnings in the history. NotFound and
    /// Recycled do not.
    /// </summary>
    NotRecycled = 1,
    Failed = 2,
    NotFound = 3,
}

/// <summary>
/// The Windows recycle bin. A file is never deleted for good: where the recycle bin cannot be
/// used, the file stays and the result is NotRecycled with the reason.
/// </summary>
public sealed class DesktopRecycleBin : IRecycleBin
{
    public RecycleResult MoveToRecycleBin(string path)
    {
        if (!File.Exists(path))
        {
            return new RecycleResult(RecycleOutcome.NotFound, "Die Datei ist nicht mehr vorhanden.");
        }

        try
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return new RecycleResult(RecycleOutcome.Recycled);
        }
        catch (Exception ex)
        {
            return new RecycleResult(RecycleOutcome.NotRecycled, "Der Papierkorb ist nicht verfügbar: " + ex.Message);
        }
    }
}
