using System.Security.Cryptography;
using XRechnung.Core.Common;
using XRechnung.Core.FileOperations;

namespace XRechnung.Core.Pdf;

/// <summary>
/// Ergebnis der Prüfung einer hinzugefügten PDF-Datei: angenommen mit Länge, SHA-256 und
/// Änderungszeit, oder abgelehnt mit dem Grund.
/// </summary>
public sealed record PdfInspectionResult(string FilePath, long Length, string Sha256, DateTime LastWriteTimeUtc, string? RejectionReason)
{
    public bool IsAccepted => RejectionReason is null;

    internal static PdfInspectionResult Rejected(string path, string reason) => new(path, 0, string.Empty, default, reason);
}

/// <summary>Prüft eine PDF-Datei, bevor sie eingebettet wird.</summary>
public static class PdfInspector
{
    /// <summary>Die PDF-Kennung muss innerhalb der ersten 1024 Byte stehen.</summary>
    private const int HeaderWindow = 1024;

    /// <summary>
    /// Lesbar, nicht leer, höchstens <paramref name="maxBytes"/> groß, PDF-Kennung, vom Parser lesbar
    /// und nicht verschlüsselt. Fehler kommen als abgelehntes Ergebnis zurück, nie als Ausnahme.
    /// </summary>
    public static Task<PdfInspectionResult> InspectAsync(string path, long maxBytes) => Task.Run(() => Inspect(path, maxBytes));

    private static PdfInspectionResult Inspect(string path, long maxBytes)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                return PdfInspectionResult.Rejected(path, "Die Datei wurde nicht gefunden.");
            }

            if (info.Length == 0)
            {
                return PdfInspectionResult.Rejected(path, "Die Datei ist leer.");
            }

            if (info.Length > maxBytes)
            {
                return PdfInspectionResult.Rejected(path,
                    $"Die Datei ist {ByteSize.Format(info.Length)} groß; zulässig sind höchstens {ByteSize.Format(maxBytes)} je PDF-Datei.");
            }

            DateTime lastWrite = info.LastWriteTimeUtc;
            byte[] data = File.ReadAllBytes(path);
            if (data.AsSpan(0, Math.Min(HeaderWindow, data.Length)).IndexOf("%PDF-"u8) < 0)
            {
                return PdfInspectionResult.Rejected(path, "Die Datei ist keine PDF-Datei (die PDF-Kennung fehlt).");
            }

            PdfFile.Open(data).GetPages();
            return new PdfInspectionResult(path, data.Length, Convert.ToHexString(SHA256.HashData(data)), lastWrite, null);
        }
        catch (PdfUnsupportedException ex)
        {
            return PdfInspectionResult.Rejected(path, ex.Message);
        }
        catch (Exception ex) when (ex is PdfSyntaxException or InvalidDataException)
        {
            return PdfInspectionResult.Rejected(path, "Die PDF-Datei ist beschädigt und kann nicht gelesen werden: " + ex.Message);
        }
        catch (Exception ex)
        {
            return PdfInspectionResult.Rejected(path, FileErrorTranslator.Translate(ex, path, null).Message);
        }
    }
}
