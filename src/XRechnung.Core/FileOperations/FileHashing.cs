using System.Security.Cryptography;

namespace XRechnung.Core.FileOperations;

/// <summary>SHA-256 von Dateien als Hexwert in Großschrift und der Vergleich solcher Werte.</summary>
public static class FileHashing
{
    /// <summary>Vergleicht zwei Hexwerte ohne Beachtung der Groß-/Kleinschreibung; <c>null</c> ist nie gleich.</summary>
    public static bool HashEquals(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Liest die Datei vollständig und liefert ihren SHA-256 (Großschrift).</summary>
    public static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}
