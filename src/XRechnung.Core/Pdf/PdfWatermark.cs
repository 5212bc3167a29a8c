using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace XRechnung.Core.Pdf;

/// <summary>
/// Ergebnis der Einbrennung.
/// </summary>
/// <param name="OutputPath">Pfad der neuen Datei.</param>
/// <param name="PageCount">Anzahl der gestempelten Seiten.</param>
/// <param name="Length">Groesse der neuen Datei.</param>
/// <param name="Sha256">SHA-256-Fingerabdruck der neuen Datei.</param>
public sealed record PdfWatermarkResult(string OutputPath, int PageCount, long Length, string Sha256);

/// <summary>
/// Fehler bei der Einbrennung eines Wasserzeichens in ein PDF-Dokument.
/// </summary>
/// <param name="message">Meldung für den Nutzer.</param>
/// <param name="technicalDetails">Technische Details.</param>
/// <param name="inner">Innere Ausnahme.</param>
public sealed class PdfWatermarkException(string message, string? technicalDetails = null, Exception? inner = null)
    : XRechnung.Core.Common.XRechnungException("PDF-WATERMARK", message, technicalDetails, inner);

/// <summary>
/// Brennt in jede Seite einer PDF-Datei ein deutlich sichtbares, schräg über die Seite laufendes
/// Wasserzeichen „TESTVERSION“ ein. Geschrieben wird eine Kopie als inkrementelle Aktualisierung:
/// die Originalbytes bleiben unverändert am Anfang der neuen Datei stehen.
/// </summary>
public static class PdfWatermarker
{
    private const string Text = "TESTVERSION";
    private const string FontResource = "XRPEWatermark";
    private const string StateResource = "XRPEWatermarkState";

    /// <summary>Breite von „TESTVERSION“ in Helvetica-Bold je Punkt Schriftgröße (Summe der Zeichenbreiten / 1000).</summary>
    private const double TextWidthPerPoint = 7.057;

    /// <param name="sourcePath">Die geprüfte PDF-Datei; sie bleibt unverändert.</param>
    /// <param name="targetPath">Pfad der Kopie mit Wasserzeichen.</param>
    /// <param name="expectedSha256">SHA-256 der Quelldatei bei ihrer Prüfung.</param>
    /// <exception cref="PdfWatermarkException">Die Datei wurde verändert, ist nicht lesbar oder nicht unterstützt.</exception>
    public static PdfWatermarkResult Apply(string sourcePath, string targetPath, string expectedSha256)
    {
        var name = Path.GetFileName(sourcePath);
        try
        {
            var data = File.ReadAllBytes(sourcePath);
            if (!FileOperations.FileHashing.HashEquals(Convert.ToHexString(SHA256.HashData(data)), expectedSha256))
            {
                throw new PdfWatermarkException(
                    $"Die PDF-Datei „{name}“ wurde verändert, nachdem sie hinzugefügt wurde. Bitte die Datei entfernen und erneut hinzufügen.");
            }

            var file = PdfFile.Open(data);
            var pages = file.GetPages();
            var writer = new PdfWriter(file);
            var font = writer.Add(Dictionary(("Type", new PdfName("Font")), ("Subtype", new PdfName("Type1")),
                ("BaseFont", new PdfName("Helvetica-Bold")), ("Encoding", new PdfName("WinAnsiEncoding"))));
            var state = writer.Add(Dictionary(("Type", new PdfName("ExtGState")), ("ca", new PdfNumber(0.35)), ("CA", new PdfNumber(0.35))));
            // The original content runs between "q" and "Q", so its graphics state cannot move the stamp.
            var save = writer.Add(new PdfStream(new PdfDictionary(), "q\n"u8.ToArray()));

            foreach (var page in pages)
            {
                var stamp = writer.Add(new PdfStream(new PdfDictionary(), Stamp(page)));
                var resources = page.Resources.ShallowCopy();
                resources.Set("Font", WithEntry(file, resources.Get("Font"), FontResource, font));
                resources.Set("ExtGState", WithEntry(file, resources.Get("ExtGState"), StateResource, state));

                var dictionary = page.Dictionary.ShallowCopy();
                dictionary.Set("Resources", resources);
                dictionary.Set("Contents", new PdfArray([save, .. Contents(file, dictionary.Get("Contents")), stamp]));
                writer.Replace(page.ObjectNumber, page.Generation, dictionary);
            }

            var output = writer.Finish();
            File.WriteAllBytes(targetPath, output);
            return new PdfWatermarkResult(targetPath, pages.Count, output.Length, Convert.ToHexString(SHA256.HashData(output)));
        }
        catch (Exception exception) when (exception is PdfSyntaxException or PdfUnsupportedException or InvalidDataException
                                              or IOException or UnauthorizedAccessException or OverflowException)
        {
            throw new PdfWatermarkException(
                $"In die PDF-Datei „{name}“ konnte kein Wasserzeichen eingefügt werden: {exception.Message}", exception.ToString(), exception);
        }
    }

    /// <summary>Der Text diagonal über die Seitenmitte, etwa 70 % der Diagonale breit.</summary>
    private static byte[] Stamp(PdfPage page)
    {
        var width = page.Width;
        var height = page.Height;
        var size = 0.7 * Math.Sqrt(width * width + height * height) / TextWidthPerPoint;
        var angle = Math.Atan2(height, width);
        var (sin, cos) = Math.SinCos(angle);
        var centerX = page.MediaBox[0] + width / 2;
        var centerY = page.MediaBox[1] + height / 2;

        var content = new PdfOutput();
        content.Write($"\nQ\nq /{StateResource} gs 0.8 0 0 rg BT /{FontResource} {PdfOutput.Number(size)} Tf ");
        content.Write($"{PdfOutput.Number(cos)} {PdfOutput.Number(sin)} {PdfOutput.Number(-sin)} {PdfOutput.Number(cos)} {PdfOutput.Number(centerX)} {PdfOutput.Number(centerY)} Tm ");
        content.Write($"{PdfOutput.Number(-size * TextWidthPerPoint / 2)} {PdfOutput.Number(-size * 0.35)} Td ");
        content.Write(PdfString.FromAscii(Text));
        content.Write(" Tj ET Q\n");
        return content.ToArray();
    }

    /// <summary>Die bisherigen Inhaltsströme der Seite (einzelner Stream oder Array).</summary>
    private static IEnumerable<PdfObject> Contents(PdfFile file, PdfObject? contents) => contents switch
    {
        null => [],
        PdfArray array => array.Items,
        PdfReference reference when file.Resolve(reference) is PdfArray array => array.Items,
        _ => [contents],
    };

    /// <summary>Eine Kopie des (ggf. indirekten) Ressourcen-Unterverzeichnisses mit dem zusätzlichen Eintrag.</summary>
    private static PdfDictionary WithEntry(PdfFile file, PdfObject? existing, string key, PdfReference value)
    {
        var dictionary = file.ResolveDictionary(existing)?.ShallowCopy() ?? new PdfDictionary();
        dictionary.Set(key, value);
        return dictionary;
    }

    private static PdfDictionary Dictionary(params (string Key, PdfObject Value)[] entries)
    {
        var dictionary = new PdfDictionary();
        foreach (var (key, value) in entries)
        {
            dictionary.Set(key, value);
        }

        return dictionary;
    }
}
