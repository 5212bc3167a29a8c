using System.Security.Cryptography;
using System.Text;

namespace XRechnung.Licensing.InstallationIdentity;

/// <summary>
/// Aufbau der Installations-ID <c>XRPE-XXXX-XXXX-XXXX-XXXX</c>
/// (<c>XRPE</c> = XRechnung PDF Embedder): 8 Byte hexadezimal (16 Zeichen), davon
/// 6 Byte (12 Zeichen) Inhalt und 2 Byte (4 Zeichen) Prüfziffer; Groß-
/// und Kleinbuchstaben sind bei der Eingabe gleichwertig.
/// </summary>
public static class InstallationIdFormat
{
    /// <summary>Präfix der Installations-ID.</summary>
    public const string Prefix = "XRPE";

    /// <summary>
    /// 6 body bytes give 12 hex characters and 2 check bytes give 4, so the ID has 16 characters
    /// after the prefix.
    /// </summary>
    private const int BodyBytes = 6;
    private const int CheckBytes = 2;
    /// <summary>
    /// The domain prefix keeps the check value distinct from a plain SHA-256 of the body hex.
    /// </summary>
    private const string CheckDomain = "XRPE-CHECK:";

    /// <summary>Bildet die Installations-ID aus einem Gerätemerkmal (HMAC + Prüfziffer).</summary>
    /// <param name="machineIdentifier">Gerätemerkmal der Rechnerinstallation.</param>
    /// <returns>Die ID im Format <c>XRPE-XXXX-XXXX-XXXX-XXXX</c> (Großschrift).</returns>
    public static string FromMachineIdentifier(string machineIdentifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineIdentifier);
        // Identifiers that differ only in case or surrounding whitespace give the same ID.
        var normalizedIdentifier = machineIdentifier.Trim().ToLowerInvariant();
        // Changing this key text or the normalisation above changes every machine-derived ID.
        var key = Encoding.UTF8.GetBytes("XRechnung PDF Embedder/Installations-ID/v1");
        var data = Encoding.UTF8.GetBytes(normalizedIdentifier);
        var hash = HMACSHA256.HashData(key, data);
        // Only the first 6 of the 32 HMAC bytes are kept, so the raw identifier does not appear in
        // the ID.
        return Create(hash.AsSpan(0, BodyBytes));
    }

    /// <summary>Erzeugt eine zufällige Installations-ID (bei fehlendem Geräte-Schlüssel).</summary>
    /// <returns>Die ID im Format <c>XRPE-XXXX-XXXX-XXXX-XXXX</c> (Großschrift).</returns>
    public static string CreateRandom() => Create(RandomNumberGenerator.GetBytes(BodyBytes));

    /// <summary>Formatiert genau sechs rohe Inhaltsbytes zur Installations-ID.</summary>
    /// <param name="body">Sechs Inhaltsbytes.</param>
    /// <returns>Die ID im Format <c>XRPE-XXXX-XXXX-XXXX-XXXX</c> (Großschrift).</returns>
    public static string Create(ReadOnlySpan<byte> body)
    {
        if (body.Length != BodyBytes)
        {
            throw new ArgumentException($"Es werden genau {BodyBytes} Bytes erwartet.", nameof(body));
        }

        // ToHexString yields upper-case hex, which matches what TryNormalize produces.
        var bodyHex = Convert.ToHexString(body);
        var check = ComputeCheck(bodyHex);
        // Example: body hex 0123456789AB becomes XRPE-0123-4567-89AB-, followed by its 4 check
        // characters.
        return $"{Prefix}-{bodyHex[..4]}-{bodyHex[4..8]}-{bodyHex[8..]}-{check}";
    }

    /// <summary>
    /// Prüft, ob eine eingegebene Installations-ID syntaktisch gültig ist;
    /// Leerzeichen und Bindestriche werden ignoriert, Groß- und Kleinbuchstaben
    /// sind gleichwertig.
    /// </summary>
    /// <param name="input">Eingegebene ID.</param>
    /// <param name="normalized">Normalisierte Fassung in Großschrift.</param>
    /// <param name="error">Anzeigetext bei Ablehnung, sonst <c>null</c>.</param>
    /// <returns><c>true</c>, wenn die ID gültig ist.</returns>
    public static bool TryNormalize(string? input, out string normalized, out string? error)
    {
        normalized = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(input))
        {
            error = "Bitte die Installations-ID eingeben.";
            return false;
        }

        var compact = new StringBuilder(24);
        foreach (var ch in input.Trim())
        {
            // Whitespace and hyphens are dropped anywhere, so grouping is free. Upper-casing first
            // also accepts a lower-case prefix.
            if (!char.IsWhiteSpace(ch) && ch != '-')
            {
                compact.Append(char.ToUpperInvariant(ch));
            }
        }

        var raw = compact.ToString();
        // The expected length is 20: 4 prefix characters plus 16 hex characters.
        if (!raw.StartsWith(Prefix, StringComparison.Ordinal) || raw.Length != Prefix.Length + 16)
        {
            error = $"Die Installations-ID hat nicht das erwartete Format ({Prefix}-XXXX-XXXX-XXXX-XXXX).";
            return false;
        }

        var payload = raw[Prefix.Length..];
        if (!payload.All(Uri.IsHexDigit))
        {
            error = "Die Installations-ID enthält ungültige Zeichen (erlaubt sind 0–9 und A–F).";
            return false;
        }

        var bodyHex = payload[..(BodyBytes * 2)];
        var checkHex = payload[(BodyBytes * 2)..];
        // Both sides are upper-case, so the ordinal comparison is case-insensitive in effect. With
        // a 16-bit check, a random typo slips through about once in 65,536 cases.
        if (ComputeCheck(bodyHex) != checkHex)
        {
            error = "Die Prüfziffer der Installations-ID stimmt nicht. Bitte die ID auf Tippfehler prüfen.";
            return false;
        }

        normalized = $"{Prefix}-{bodyHex[..4]}-{bodyHex[4..8]}-{bodyHex[8..]}-{checkHex}";
        return true;
    }

    private static string ComputeCheck(string bodyHex)
    {
        // ASCII is enough because the input is only the domain text and hex digits.
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(CheckDomain + bodyHex));
        return Convert.ToHexString(hash, 0, CheckBytes);
    }
}
