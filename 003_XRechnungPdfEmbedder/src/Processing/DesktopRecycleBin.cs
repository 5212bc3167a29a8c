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
