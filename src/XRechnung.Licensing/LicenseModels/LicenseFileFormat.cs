/*
 * Converts between LicenseData plus a signature and the JSON text of a license file, in both
 * directions. Serialize writes every known field in a fixed order, always including the optional
 * ones as explicit JSON null, and appends a trailing newline. Parse first checks size and JSON
 * structure, then collects all top-level properties into a string dictionary, and only afterwards
 * checks format, field names, license type, dates and signature. Date and license-type text is
 * converted through LicenseCanonicalizer and LicenseTypes, the same helpers Serialize uses. As a
 * result, a file written by Serialize parses back to equal values.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace XRechnung.Licensing.LicenseModels;

/// <summary>
/// Aufbau der Lizenzdatei (<c>xrpelic/1</c>): eine lesbare JSON-Datei mit dem
/// signierten Lizenzinhalt, dem Signaturalgorithmus und der Signatur selbst.
/// </summary>
/// <remarks>
/// <para>
/// Die Datei enthält die Felder von <see cref="LicenseData"/>; zusätzlich stehen
/// dort das Format, der Signaturalgorithmus und die Signatur.
/// </para>
/// <para>Das Parsen ist strikt: unbekanntes Format oder eine unbekannte
/// Angabe ⇒ <see cref="LicenseFormatException"/>.</para>
/// </remarks>
public static class LicenseFileFormat
{
    /// <summary>Format-Kennung der Datei (erste JSON-Angabe).</summary>
    public const string FormatId = "xrpelic/1";

    /// <summary>Einziger freigegebener Signaturalgorithmus.</summary>
    public const string SignatureAlgorithm = "ECDSA-P256-SHA256";

    /// <summary>Dateiendung der Lizenzdatei.</summary>
    public const string FileExtension = ".xrpelic";

    /// <summary>
    /// Obergrenze für eine Lizenzdatei in Byte — wesentlich mehr als jede gültige
    /// Datei, aber eine Schranke gegen aufgeblähte oder absichtlich große Eingaben.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024;

    /// <summary>Obergrenze für eine einzelne Angabe (Zeichen).</summary>
    private const int MaxValueLength = 500;

    /// <summary>
    /// Exactly the thirteen names Serialize writes; Parse rejects any property outside this set.
    /// </summary>
    private static readonly HashSet<string> KnownFields = new(StringComparer.Ordinal)
    {
        "format", "product", "licenseId", "company", "contact", "customerNumber", "installationId", "licenseType", "issuedAt", "expiresAt", "keyId", "signatureAlgorithm", "signature"
    };

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Erzeugt den Dateiinhalt zu der beigefügten Lizenz und Signatur.</summary>
    /// <param name="data">Lizenzinhalt.</param>
    /// <param name="signature">Signatur über dem kanonischen Lizenzinhalt.</param>
    /// <returns>Der formatierte JSON-Dateiinhalt.</returns>
    public static string Serialize(LicenseData data, byte[] signature)
    {
        using var stream = new MemoryStream();
        // The writer is disposed inside this block so that it flushes into the stream before
        // ToArray reads it.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("format", FormatId);
            writer.WriteString("product", data.Product);
            writer.WriteString("licenseId", data.LicenseId);
            writer.WriteString("company", data.Company);
            WriteOptional(writer, "contact", data.Contact);
            WriteOptional(writer, "customerNumber", data.CustomerNumber);
            writer.WriteString("installationId", data.InstallationId);
            writer.WriteString("licenseType", LicenseTypes.ToCode(data.LicenseType));
            writer.WriteString("issuedAt", LicenseCanonicalizer.FormatDate(data.IssuedAt));
            // A missing ExpiresAt becomes an explicit "expiresAt": null, which Parse reads back as
            // null.
            WriteOptional(writer, "expiresAt", data.ExpiresAt is { } expiresAt ? LicenseCanonicalizer.FormatDate(expiresAt) : null);
            writer.WriteString("keyId", data.KeyId);
            writer.WriteString("signatureAlgorithm", SignatureAlgorithm);
            writer.WriteString("signature", Convert.ToBase64String(signature));
            writer.WriteEndObject();
        }

        // The stream holds UTF-8 without a byte order mark, so decoding yields exactly the written
        // JSON; the newline is added after the closing brace.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Zerlegt einen Dateiinhalt. Eine bewusst strikte Auswertung: fehlende,
    /// unbekannte oder doppelte Angaben führen zu einer
    /// <see cref="LicenseFormatException"/>.
    /// </summary>
    public static ParsedLicenseFile Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new LicenseFormatException("Die Lizenzdatei ist leer.");
        }

        // Counts UTF-8 bytes rather than chars, so text with many multi-byte characters reaches
        // the 65536-byte limit sooner than its string length suggests.
        if (Encoding.UTF8.GetByteCount(json) > MaxFileBytes)
        {
            throw new LicenseFormatException("Die Datei ist zu groß für eine Lizenzdatei.");
        }

        JsonDocument document;
        try
        {
            // With a maximum depth of 4, deeply nested input is rejected by the parser itself;
            // nested objects or arrays within that depth are still refused further down, because
            // only string and null values are accepted.
            document = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
        }
        catch (JsonException)
        {
            throw new LicenseFormatException("Die Datei ist keine gültige Lizenzdatei (Aufbau fehlerhaft).");
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new LicenseFormatException("Die Datei ist keine gültige Lizenzdatei.");
            }

            // Ordinal comparison makes "LicenseId" and "licenseId" different keys; the first one
            // is then reported as unknown.
            var values = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Properties are checked by hand because enumerating the JsonDocument yields every
                // occurrence of a repeated name.
                if (values.ContainsKey(property.Name))
                {
                    throw new LicenseFormatException($"Die Lizenzdatei enthält das Feld „{property.Name}“ mehrfach.");
                }

                // Numbers, booleans, objects and arrays are all refused here, even for names that
                // would later count as unknown.
                values[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Null => null,
                    _ => throw new LicenseFormatException($"Das Feld „{property.Name}“ der Lizenzdatei hat einen ungültigen Wert.")
                };
            }

            // The format is checked before unknown fields, so a file with a different format id
            // reports the unsupported format rather than whatever fields it adds.
            var format = Required(values, "format");
            if (format != FormatId)
            {
                throw new LicenseFormatException($"Das Lizenzformat „{format}“ wird von dieser Programmversion nicht unterstützt.");
            }

            var unknown = values.Keys.FirstOrDefault(key => !KnownFields.Contains(key));
            if (unknown is not null)
            {
                throw new LicenseFormatException($"Die Lizenzdatei enthält das unbekannte Feld „{unknown}“.");
            }

            // LicenseTypes.FromCode matches exactly and is case-sensitive; "Trial" returns null
            // and ends up in this exception.
            var licenseTypeCode = Required(values, "licenseType");
            var licenseType = LicenseTypes.FromCode(licenseTypeCode)
                ?? throw new LicenseFormatException($"Unbekannter Lizenztyp „{licenseTypeCode}“.");

            if (!LicenseCanonicalizer.TryParseDate(Required(values, "issuedAt"), out var issuedAt))
            {
                throw new LicenseFormatException("Das Ausstellungsdatum der Lizenz ist ungültig.");
            }

            // An absent key, a JSON null and an empty string all leave expiresAt null, because
            // Optional maps each of them to null.
            DateOnly? expiresAt = null;
            var expiresValue = Optional(values, "expiresAt");
            if (expiresValue is not null)
            {
                if (!LicenseCanonicalizer.TryParseDate(expiresValue, out var parsed))
                {
                    throw new LicenseFormatException("Das Ablaufdatum der Lizenz ist ungültig.");
                }

                expiresAt = parsed;
            }

            byte[] signature;
            try
            {
                // A malformed Base64 value raises FormatException, which is turned into a
                // license-format error so callers only need to handle one exception type.
                signature = Convert.FromBase64String(Required(values, "signature"));
            }
            catch (FormatException)
            {
                throw new LicenseFormatException("Die Signatur der Lizenzdatei ist beschädigt.");
            }

            var data = new LicenseData
            {
                Product = Required(values, "product"),
                LicenseId = Required(values, "licenseId"),
                Company = Required(values, "company"),
                Contact = Optional(values, "contact"),
                CustomerNumber = Optional(values, "customerNumber"),
                InstallationId = Required(values, "installationId"),
                LicenseType = licenseType,
                IssuedAt = issuedAt,
                ExpiresAt = expiresAt,
                KeyId = Required(values, "keyId")
            };

            // The algorithm name is passed on exactly as it appears in the file.
            return new ParsedLicenseFile(data, signature, Required(values, "signatureAlgorithm"));
        }
    }

    /// <summary>
    /// Empty strings count as missing, so "company": "" fails the same way as an absent company
    /// field; the 500 limit counts UTF-16 chars.
    /// </summary>
    private static string Required(Dictionary<string, string?> values, string name)
    {
        if (!values.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
        {
            throw new LicenseFormatException($"Die Lizenzdatei ist unvollständig (Angabe „{name}“ fehlt).");
        }

        if (value.Length > MaxValueLength)
        {
            throw new LicenseFormatException($"Die Angabe „{name}“ der Lizenzdatei ist zu lang.");
        }

        return value;
    }

    /// <summary>
    /// Unlike Required, a missing or empty value is not an error here; an over-long value still is.
    /// </summary>
    private static string? Optional(Dictionary<string, string?> values, string name)
    {
        if (!values.TryGetValue(name, out var value) || string.IsNullOrEmpty(value))
        {
            return null;
        }

        if (value.Length > MaxValueLength)
        {
            throw new LicenseFormatException($"Die Angabe „{name}“ der Lizenzdatei ist zu lang.");
        }

        return value;
    }

    /// <summary>
    /// An empty string is written as null, so both empty and null values appear as JSON null in the
    /// file.
    /// </summary>
    private static void WriteOptional(Utf8JsonWriter writer, string name, string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            writer.WriteNull(name);
        }
        else
        {
            writer.WriteString(name, value);
        }
    }
}
