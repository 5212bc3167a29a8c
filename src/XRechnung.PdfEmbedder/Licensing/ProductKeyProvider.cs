using System.Security.Cryptography;
using System.IO;
using XRechnung.Licensing.Distribution;
using XRechnung.Licensing.LicenseModels;
using XRechnung.Licensing.LicenseVerification;

namespace XRechnung.PdfEmbedder.Licensing;

/// <summary>
/// Der Herstellerschlüssel einer Programmversion mit Bezeichnung der Quelle (für Diagnose und Darstellung).
/// </summary>
public sealed record ProductKeyInfo(LicensePublicKey Key, string Source);

/// <summary>
/// Liefert den Herstellerschlüssel der laufenden Programmversion. Zuerst wird der beim Erstellen der Programmversion
/// integrierte PEM-Schlüssel verwendet, sonst der im Kunden-Setup an die Programmdatei angehängte Schlüssel.
/// Das Ergebnis wird nach der ersten Ermittlung zwischengespeichert.
/// </summary>
public sealed class ProductKeyProvider : IPublicKeyProvider
{
    private readonly Func<string?> _embeddedPem;
    private readonly string? _executablePath;
    private ProductKeyInfo? _cached;
    private bool _resolved;

    public ProductKeyProvider(Func<string?> embeddedPem, string? executablePath)
    {
        _embeddedPem = embeddedPem;
        _executablePath = executablePath;
    }

    public ProductKeyInfo? TryGetProductKey()
    {
        // The first result is cached, including null. A missing or broken key is not looked up
        // again for the lifetime of this instance.
        if (_resolved)
        {
            return _cached;
        }

        // This is set before the lookup. If the lookup throws an exception not caught below, later
        // calls return null without retrying.
        _resolved = true;

        var embedded = _embeddedPem();
        if (!string.IsNullOrWhiteSpace(embedded))
        {
            try
            {
                // An embedded PEM takes precedence over the key appended to the executable.
                _cached = new ProductKeyInfo(LicensePublicKey.FromPem(embedded!), "beim Erstellen der Programmversion integriert");
                return _cached;
            }
            catch (CryptographicException)
            {
                // Ungültiger integrierter Schlüssel – weiter mit dem Anhang der Programmdatei.
            }
        }

        if (_executablePath is not null && File.Exists(_executablePath))
        {
            try
            {
                var trailer = PublicKeyTrailer.TryRead(_executablePath);
                if (trailer is not null)
                {
                    _cached = new ProductKeyInfo(
                        LicensePublicKey.FromSubjectPublicKeyInfo(trailer.SubjectPublicKeyInfo),
                        "im Kunden-Setup integriert");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // A trailer that cannot be read or parsed is treated like no trailer, so no key
                // results.
                _cached = null;
            }
        }

        return _cached;
    }
}

/// <summary>Ein fest vorgegebener Herstellerschlüssel.</summary>
public sealed class FixedPublicKeyProvider(ProductKeyInfo key) : IPublicKeyProvider
{
    public ProductKeyInfo? TryGetProductKey() => key;
}
