using System.Text;
using System.Text.Json;

namespace XRechnung.Suite.Storage;

/// <summary>Schreibt Dateien so, dass Leser nie eine halb geschriebene Fassung sehen.</summary>
public static class AtomicFile
{
    /// <summary>
    /// Schreibt in eine temporäre Datei im selben Ordner und ersetzt dann das Ziel.
    /// Ohne Angabe UTF-8 ohne BOM.
    /// </summary>
    /// <param name="flushToDisk">Die Daten vor dem Ersetzen auf den Datenträger schreiben (für Dateien, die nicht verloren gehen dürfen).</param>
    public static void WriteAllText(string path, string contents, bool flushToDisk = false, Encoding? encoding = null)
    {
        var fullPath = Path.GetFullPath(path);
        var tempPath = Path.Combine(Path.GetDirectoryName(fullPath)!, "." + Path.GetFileName(fullPath) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(false)))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(flushToDisk);
            }

            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }
}

/// <summary>Gemeinsame JSON-Einstellungen.</summary>
public static class JsonDefaults
{
    /// <summary>Ohne Einrückung: ein Objekt je Zeile.</summary>
    public static JsonSerializerOptions Compact { get; } = new() { WriteIndented = false };
}
