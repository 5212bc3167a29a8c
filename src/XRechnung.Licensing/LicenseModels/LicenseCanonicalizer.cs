using System.Globalization;
using System.Text;

namespace XRechnung.Licensing.LicenseModels;

/// <summary>
/// Deterministische Kanonisierung des Lizenz-Datenteils. Signierende und prüfende Seite müssen byte-identische
/// Signierdaten erzeugen.
///
/// Festgelegt (Format <c>XRPE-LICENSE/1</c>):
/// <list type="bullet">
///   <item>Schlüssel in fester Reihenfolge, Werte exakt wie im Datenobjekt.</item>
///   <item>Zeilenende immer <c>LF</c> (<c>\n</c>), auch unter Windows; kein BOM; UTF-8; abschließende Newline nach der letzten Zeile.</item>
///   <item>Datum als ISO <c>yyyy-MM-dd</c> (reine Datumswerte).</item>
///   <item>Steuerzeichen werden in den Signierdaten escaped (<c>\n</c>, <c>\r</c>, <c>\\</c>), damit ein Zeilenumbruch in einem Wert
///         das Format nicht aushebeln kann.</item>
/// </list>
/// </summary>
public static class LicenseCanonicalizer
{
    /// <summary>Kanonisierungs-Bezeichner in der ersten Datenzeile.</summary>
    public const string Header = "XRPE-LICENSE/1";

    /// <summary>Datumsformat (ISO 8601, Tag).</summary>
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>Kanonische UTF-8-Bytes der Datenzeile(n) inklusive abschließender Newline — die von ECDSA tatsächlich signierten Bytes.</summary>
    public static byte[] ToCanonicalBytes(LicenseData data) => Encoding.UTF8.GetBytes(ToCanonicalString(data));

    /// <summary>Kanonischer Text der Datenzeile(n) inklusive abschließender Newline.</summary>
    public static string ToCanonicalString(LicenseData data)
    {
        var builder = new StringBuilder(512);
        // The format header is the first signed line, so a signature made under another header
        // does not verify.
        builder.Append(Header).Append('\n');
        Append(builder, "product", data.Product);
        Append(builder, "licenseId", data.LicenseId);
        Append(builder, "company", data.Company);
        Append(builder, "contact", data.Contact);
        Append(builder, "customerNumber", data.CustomerNumber);
        Append(builder, "installationId", data.InstallationId);
        Append(builder, "licenseType", LicenseTypes.ToCode(data.LicenseType));
        Append(builder, "issuedAt", FormatDate(data.IssuedAt));
        // A missing expiry date writes "expiresAt:" with nothing after it, the same bytes an empty
        // string would give.
        Append(builder, "expiresAt", data.ExpiresAt is { } expiresAt ? FormatDate(expiresAt) : null);
        Append(builder, "keyId", data.KeyId);
        return builder.ToString();
    }

    /// <summary>
    /// Invariant culture keeps ASCII digits and the Gregorian calendar on every machine.
    /// </summary>
    public static string FormatDate(DateOnly date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted; surrounding whitespace fails.
    /// </summary>
    public static bool TryParseDate(string text, out DateOnly date) =>
        DateOnly.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    private static void Append(StringBuilder builder, string name, string? value)
    {
        builder.Append(name).Append(':');
        // Null and empty values both leave nothing after the colon.
        if (!string.IsNullOrEmpty(value))
        {
            foreach (var character in value)
            {
                // Escaping the backslash as well keeps the mapping unambiguous: a literal
                // backslash-n in a value differs from an escaped line break. Other control
                // characters pass through unchanged.
                switch (character)
                {
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\\': builder.Append("\\\\"); break;
                    default: builder.Append(character); break;
                }
            }
        }

        // Every field ends with LF, including the last, which gives the required trailing newline.
        builder.Append('\n');
    }
}
