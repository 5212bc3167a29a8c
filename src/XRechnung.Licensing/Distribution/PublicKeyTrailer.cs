using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace XRechnung.Licensing.Distribution;

/// <summary>
/// Anhang des öffentlichen Schlüssels am Ende einer Programmdatei: die Datei
/// stellt sich selbst einen öffentlichen Schlüssel bereit — ohne Umgebungsvariable
/// und ohne zusätzliche Dateien neben der EXE.
/// </summary>
/// <remarks>Aufbau des Anhangs (Daten gefolgt vom Magic):
/// öffentlicher Schlüssel im SPKI-Format, dann 4 Byte Länge (Little-Endian), dann
/// 16 Byte SHA-256-Vorab-Hash des Schlüssels, dann Magic „XRPE-PUBKEY-TRL1“.</remarks>
public static class PublicKeyTrailer
{
    /// <summary>
    /// The magic is always the last 16 bytes of a trailer.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("XRPE-PUBKEY-TRL1");
    private const int HashLength = 16;
    /// <summary>
    /// This also rejects implausible length fields when reading.
    /// </summary>
    private const int MaxKeyLength = 1024;

    /// <summary>Anzahl der Bytes am Dateiende, in denen der Anhang gesucht wird.</summary>
    public const int SearchWindow = 1 << 20;

    /// <summary>Baut einen vollständigen Anhang (Daten, Länge, Vorab-Hash, Magic).</summary>
    public static byte[] Create(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        if (subjectPublicKeyInfo.IsEmpty || subjectPublicKeyInfo.Length > MaxKeyLength)
        {
            throw new ArgumentException("Ungültige Schlüssellänge.", nameof(subjectPublicKeyInfo));
        }

        var hash = SHA256.HashData(subjectPublicKeyInfo);
        // Layout is key, 4-byte length, 16-byte hash prefix, 16-byte magic. A 91-byte key gives
        // 127 bytes.
        var result = new byte[subjectPublicKeyInfo.Length + 4 + HashLength + Magic.Length];
        var trailer = result.AsSpan();
        subjectPublicKeyInfo.CopyTo(trailer);
        var offset = subjectPublicKeyInfo.Length;
        BinaryPrimitives.WriteInt32LittleEndian(trailer.Slice(offset, 4), subjectPublicKeyInfo.Length);
        offset += 4;
        hash.AsSpan(0, HashLength).CopyTo(trailer.Slice(offset, HashLength));
        offset += HashLength;
        Magic.CopyTo(trailer[offset..]);
        return result;
    }

    /// <summary>Liest den Anhang einer Datei (<c>null</c>, wenn keiner vorhanden ist).</summary>
    public static TrailerInfo? TryRead(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return TryRead(stream);
    }

    /// <summary>Liest den Anhang eines Dateistroms (<c>null</c>, wenn keiner vorhanden ist).</summary>
    public static TrailerInfo? TryRead(Stream stream)
    {
        var totalLength = stream.Length;
        // Only the last 1 MiB is read, so the int cast cannot overflow. A trailer followed by more
        // data than that is not found.
        var windowSize = (int)Math.Min(SearchWindow, totalLength);
        // 37 bytes is the smallest possible trailer: magic, length, hash and at least one key
        // byte.
        if (windowSize < Magic.Length + 4 + HashLength + 1)
        {
            return null;
        }

        var window = new byte[windowSize];
        var windowStart = totalLength - windowSize;
        stream.Seek(windowStart, SeekOrigin.Begin);
        stream.ReadExactly(window);

        var haystack = window.AsSpan();
        var searchEnd = haystack.Length;
        while (searchEnd > 0)
        {
            // Searching from the right means the last trailer in the file wins.
            var idx = haystack[..searchEnd].LastIndexOf(Magic);
            if (idx < 0)
            {
                return null;
            }

            var trailer = TryParseAt(haystack, idx, windowStart);
            if (trailer is not null)
            {
                return trailer;
            }

            // Auch Daten des öffentlichen Schlüssels können das Magic enthalten —
            // es wird solange nach weiter links gesucht, bis ein Vorab-Hash passt.
            searchEnd = idx;
        }

        return null;
    }

    private static TrailerInfo? TryParseAt(ReadOnlySpan<byte> data, int magicPos, long windowStart)
    {
        var hashStart = magicPos - HashLength;
        var lengthStart = hashStart - 4;
        if (lengthStart < 0)
        {
            return null;
        }

        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(lengthStart, 4));
        // The length must be in range and the key must lie fully inside the window.
        if (keyLength is <= 0 or > MaxKeyLength || lengthStart - keyLength < 0)
        {
            return null;
        }

        var key = data.Slice(lengthStart - keyLength, keyLength);
        // The hash prefix separates a real trailer from bytes that merely happen to match the
        // magic.
        if (!SHA256.HashData(key).AsSpan(0, HashLength).SequenceEqual(data.Slice(hashStart, HashLength)))
        {
            return null;
        }

        // Positions are converted from the window to the file. End is exclusive, just past the
        // magic.
        var start = windowStart + lengthStart - keyLength;
        var end = windowStart + magicPos + Magic.Length;
        return new TrailerInfo(key.ToArray(), start, end);
    }

    /// <summary>
    /// Legt eine Kopie der Vorlage an — ohne vorhandenen Anhang, mit dem übergebenen
    /// öffentlichen Schlüssel am Ende. Geschrieben wird zunächst in eine
    /// Zwischenkopie, die danach an den Zielpfad verschoben wird.
    /// </summary>
    public static void WriteKeyedCopy(string templatePath, string outputPath, ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        var trailer = Create(subjectPublicKeyInfo);
        var tempPath = outputPath + ".tmp";
        try
        {
            using (var template = new FileStream(templatePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var existing = TryRead(template);
                // An old trailer is cut off only if it ends exactly at the end of the file.
                // Otherwise the whole template is copied and the new trailer follows; since
                // reading prefers the last trailer, the new key is found.
                var copyLength = existing is not null && existing.EndOffset == template.Length
                    ? existing.StartOffset
                    : template.Length;
                // TryRead moved the stream position, so the copy must start again from offset 0.
                template.Seek(0, SeekOrigin.Begin);
                using var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
                CopyBytes(template, target, copyLength);
                target.Write(trailer);
                // Data is forced to disk before the rename, and both streams close before
                // File.Move at the end of the block.
                target.Flush(flushToDisk: true);
            }

            File.Move(tempPath, outputPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone. After a failure, the partial
            // copy is removed.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private static void CopyBytes(Stream source, Stream target, long count)
    {
        var buffer = new byte[SearchWindow];
        while (count > 0)
        {
            var read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0)
            {
                // This stops the loop if the template turns out shorter than the length read
                // earlier.
                throw new EndOfStreamException("Die Vorlage ist kürzer als erwartet.");
            }

            target.Write(buffer, 0, read);
            count -= read;
        }
    }
}
