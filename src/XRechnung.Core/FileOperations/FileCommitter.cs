namespace XRechnung.Core.FileOperations;

/// <summary>Übernimmt eine geprüfte temporäre Datei an den endgültigen Ausgabepfad.</summary>
public interface IFileCommitter
{
    void Commit(string tempPath, string outputPath, bool overwriteConfirmed);
}

/// <summary>
/// Verschiebt die temporäre Datei (auf demselben Laufwerk) an den Ausgabepfad. Eine vorhandene
/// Datei wird nur nach Bestätigung ersetzt; sonst schlägt das Verschieben fehl.
/// </summary>
public sealed class FileCommitter : IFileCommitter
{
    public void Commit(string tempPath, string outputPath, bool overwriteConfirmed)
    {
        // The temporary file was marked hidden; the attribute would survive the move.
        var attributes = File.GetAttributes(tempPath);
        if ((attributes & FileAttributes.Hidden) != 0)
        {
            File.SetAttributes(tempPath, attributes & ~FileAttributes.Hidden);
        }

        File.Move(tempPath, outputPath, overwriteConfirmed);
    }
}
