using System.Security.Cryptography;
using System.Text;

namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Schlüssel-Kennung (<c>keyId</c>): die ersten 8 Byte des SHA-256-Hashes des SubjectPublicKeyInfo-DER-Blobs,
/// hexadezimal, 16 Zeichen.
/// </summary>
public static class KeyFingerprint
{
    /// <summary>Kurzform aus den ersten 8 Bytes des SHA-256-Hashes des DER-kodierten Schlüssels.</summary>
    public static string ComputeKeyId(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)[..8]);

    /// <summary>Vollständiger Fingerabdruck als gruppierter Hexwert (zur Anzeige).</summary>
    public static string ComputeFingerprint(ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        // 32 hash bytes become 64 uppercase hex characters.
        var hex = Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo));
        // Capacity 64 + 16 = 80 covers the 15 separating spaces.
        var builder = new StringBuilder(hex.Length + hex.Length / 4);
        // Groups of four separated by single spaces, e.g. "ABCD EF01 …", 16 groups and 79
        // characters in all.
        for (var index = 0; index < hex.Length; index += 4)
        {
            if (index > 0)
            {
                builder.Append(' ');
            }

            builder.Append(hex, index, 4);
        }

        return builder.ToString();
    }
}
