using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Storage;

namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>
/// Kodierung des Zählers der Testversion: Der Stand wird mit einer an die Installations-ID gebundenen Prüfsumme
/// gespeichert.
/// </summary>
public static class TrialUsageCodec
{
    /// <summary>Schlüssel der Prüfsumme.</summary>
    private static readonly byte[] Key = "XRechnung PDF Embedder/Testversion/v1"u8.ToArray();

    /// <summary>Kodiert den Stand zusammen mit seiner Prüfsumme.</summary>
    public static string Encode(int used, string installationId) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{used}:{Check(used, installationId)}");

    /// <summary>
    /// Dekodiert einen gespeicherten Stand. Gibt <see langword="null"/> zurück, wenn kein Wert vorliegt; ein ungültiger
    /// oder manipulierter Wert gilt als aufgebraucht.
    /// </summary>
    public static int? Decode(string? value, string installationId)
    {
        // Empty means never written, and TrialService counts it as zero. A corrupt value is
        // treated differently.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The expected form is "<count>:<16 upper-case hex digits>", the first 8 bytes of the
        // HMAC. NumberStyles.None rejects signs and whitespace, so "-1" fails. The ordinal
        // comparison needs the upper case that Convert.ToHexString produces.
        var parts = value.Trim().Split(':');
        return parts.Length == 2
            && int.TryParse(parts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var used)
            && string.Equals(parts[1], Check(used, installationId), StringComparison.Ordinal)
                ? used
                : int.MaxValue; // Manipuliert → gilt als aufgebraucht, schützt die Testversion.
    }

    /// <summary>Prüfsumme aus Installations-ID und Stand.</summary>
    private static string Check(int used, string installationId) =>
        Convert.ToHexString(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes($"{installationId.ToUpperInvariant()}|{used}"))).Substring(0, 16);
}

/// <summary>
/// Dateibasierte Ablage des Zählers der Testversion als JSON.
/// </summary>
public sealed class FileTrialUsageStore(string path) : ITrialUsageStore
{
    /// <summary>Liest den gespeicherten Wert; eine unlesbare Datei ergibt einen ungültigen Wert.</summary>
    public string? Read()
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // A missing or non-string "usage" becomes a placeholder that fails Decode. A broken
            // file therefore counts as used up rather than unused.
            return document.RootElement.TryGetProperty("usage", out var element) && element.ValueKind == JsonValueKind.String
                ? element.GetString()
                : "ungültig";
        }
        catch (JsonException)
        {
            // Only JSON errors are caught here. I/O and access errors propagate and are handled by
            // TrialService.
            return "ungültig";
        }
    }

    /// <summary>Schreibt den Wert.</summary>
    public void Write(string value)
    {
        // The folder is created so the first write succeeds when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new Dictionary<string, string> { ["usage"] = value }));
    }
}

/// <summary>
/// Zähler der Testversion über alle Ablagen; maßgeblich ist der höchste gelesene Stand.
/// </summary>
public sealed class TrialService(
    IReadOnlyList<ITrialUsageStore> stores,
    Func<string> installationId,
    IAppLogger logger)
{
    /// <summary>Höchstzahl der Erstellungen in der Testversion.</summary>
    public const int CreationLimit = 3;

    /// <summary>Wird nach einer erfassten Erstellung ausgelöst.</summary>
    public event EventHandler? Changed;

    /// <summary>Anzahl der bereits verbrauchten Erstellungen.</summary>
    public int Used
    {
        get
        {
            // The ID is fetched once per read, so all stores are checked against the same value.
            var id = installationId();
            var used = 0;
            foreach (var store in stores)
            {
                try
                {
                    // The highest count across stores wins, so deleting or resetting one store
                    // does not restore creations. An absent value counts as 0.
                    used = Math.Max(used, TrialUsageCodec.Decode(store.Read(), id) ?? 0);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
                {
                    logger.Warning("Zähler der Testversion konnte nicht gelesen werden.", ex);
                }
            }

            // Caps the int.MaxValue from a tampered value at the limit, giving Used 3 and
            // Remaining 0.
            return Math.Min(used, CreationLimit);
        }
    }

    /// <summary>Anzahl der verbleibenden Erstellungen.</summary>
    public int Remaining => CreationLimit - Used;

    /// <summary>Ob noch Erstellungen verfügbar sind.</summary>
    public bool IsAvailable => Remaining > 0;

    /// <summary>Anzeigetext der verbleibenden Erstellungen.</summary>
    public string RemainingText => Remaining switch
    {
        0 => "aufgebraucht",
        1 => $"noch 1 von {CreationLimit} Erstellungen",
        var remaining => $"noch {remaining} von {CreationLimit} Erstellungen"
    };

    /// <summary>Erfasst eine Erstellung und speichert den Zähler in allen Ablagen.</summary>
    public void RecordCreation()
    {
        // Capped at the limit, so recording after exhaustion keeps writing 3. For example, Used 1
        // gives "2:" plus its check value.
        var used = Math.Min(CreationLimit, Used + 1);
        var encoded = TrialUsageCodec.Encode(used, installationId());
        // The same encoded value goes to every store, bringing them back in line. A store that
        // fails is logged and skipped.
        foreach (var store in stores)
        {
            try
            {
                store.Write(encoded);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                logger.Warning("Zähler der Testversion konnte nicht gespeichert werden.", ex);
            }
        }

        logger.Info($"Testversion: Erstellung {used} von {CreationLimit}.");
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
