namespace XRechnung.Core.FileOperations;

/// <summary>Temporäre Dateien im Zielordner.</summary>
public static class TempFiles
{
    /// <summary>Ein eindeutiger, noch nicht vorhandener Pfad im Ordner; die Datei wird nicht angelegt.</summary>
    public static string CreateTempPathInDirectory(string directory)
    {
        string path;
        do
        {
            path = Path.Combine(directory, "~xrpe-" + Guid.NewGuid().ToString("N")[..16] + ".tmp");
        }
        while (File.Exists(path));

        return path;
    }

    /// <summary>Versteckt die Datei, soweit das System es erlaubt; wirft nie.</summary>
    public static void TryMarkHidden(string path)
    {
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>Löscht die Datei, falls vorhanden; <c>null</c> und Ein-/Ausgabefehler werden ignoriert.</summary>
    public static void TryDelete(string? path)
    {
        if (path is null)
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
