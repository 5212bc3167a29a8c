/*
 * Runs the checks of a license file in a fixed order and returns the first failure as a rejection.
 * The file is parsed first. Then the algorithm name and key id are checked, and then the ECDSA
 * signature over canonical bytes rebuilt from the parsed fields. Product, installation and date
 * consistency are tested only once the signature holds. The result never depends on today's date.
 */
using XRechnung.Licensing.InstallationIdentity;
using XRechnung.Licensing.LicenseModels;

namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Prüft eine Lizenzdatei: Format, Signatur, Installation, Produkt, Schlüssel-Kennung und innere Konsistenz.
/// Bewusst <b>ohne</b> Zugriff auf die Systemzeit — ein Ablauf wird erst zeitbezogen ausgewertet
/// (siehe <see cref="LicenseEvaluator"/>), nicht hier.
/// </summary>
public sealed class LicenseVerifier
{
    /// <summary>
    /// The verifier never disposes this key, so the caller keeps ownership of it.
    /// </summary>
    private readonly LicensePublicKey _publicKey;

    public LicenseVerifier(LicensePublicKey publicKey)
    {
        _publicKey = publicKey;
    }

    /// <summary>Kurzform des erwarteten Schlüssels.</summary>
    public string KeyId => _publicKey.KeyId;

    /// <param name="licenseFileContent">Inhalt der Lizenzdatei.</param>
    /// <param name="expectedInstallationId">Installations-ID dieses Computers.</param>
    public LicenseVerificationResult Verify(string licenseFileContent, string expectedInstallationId)
    {
        ParsedLicenseFile parsed;
        try
        {
            // Only LicenseFormatException is turned into a Format rejection; any other exception
            // from parsing propagates to the caller.
            parsed = LicenseFileFormat.Parse(licenseFileContent);
        }
        catch (LicenseFormatException exception)
        {
            return LicenseVerificationResult.Reject(LicenseRejection.Format, exception.Message);
        }

        var data = parsed.Data;

        // The comparison is exact and case-sensitive, so any other spelling of the algorithm name
        // is rejected.
        if (parsed.SignatureAlgorithm != "ECDSA-P256-SHA256")
        {
            return LicenseVerificationResult.Reject(
                LicenseRejection.Format,
                $"Das Signaturverfahren „{parsed.SignatureAlgorithm}“ wird nicht unterstützt.",
                null);
        }

        // Checking the key id before the signature reports a license from another key as
        // ForeignKey instead of a generic signature failure. Case is ignored because ComputeKeyId
        // produces uppercase hex.
        if (!string.Equals(data.KeyId, _publicKey.KeyId, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseVerificationResult.Reject(
                LicenseRejection.ForeignKey,
                $"Die Lizenz wurde mit einem anderen Herstellerschlüssel ausgestellt (Schlüssel-ID {data.KeyId}, erwartet {_publicKey.KeyId}). Bitte wenden Sie sich an den Hersteller.",
                null);
        }

        // The signature covers bytes rebuilt from the parsed fields, not the raw file text, so
        // changing any field value alters the signed data.
        var canonical = LicenseCanonicalizer.ToCanonicalBytes(data);
        // Verify returns false for a signature that is not 64 bytes or that causes a cryptographic
        // error, so no exception escapes here.
        if (!_publicKey.Verify(canonical, parsed.Signature))
        {
            return LicenseVerificationResult.Reject(
                LicenseRejection.Signature,
                "Die digitale Signatur der Lizenzdatei ist ungültig. Die Datei wurde verändert oder ist beschädigt.",
                null);
        }

        // Ab jetzt ist der Inhalt als vom Hersteller stammend nachweisbar.

        if (data.Product != "XRechnung PDF Embedder")
        {
            // Rejections from here on include the data, unlike the earlier ones, which pass null.
            return LicenseVerificationResult.Reject(LicenseRejection.Product, $"Die Lizenz gilt für ein anderes Produkt („{data.Product}“).", data);
        }

        // Both ids are normalized before comparing. If either fails to normalize, the result is
        // reported as a mismatch.
        if (!InstallationIdFormat.TryNormalize(data.InstallationId, out var licenseInstallationId, out _)
            || !InstallationIdFormat.TryNormalize(expectedInstallationId, out var expectedNormalized, out _)
            || licenseInstallationId != expectedNormalized)
        {
            return LicenseVerificationResult.Reject(
                LicenseRejection.InstallationMismatch,
                $"Die Lizenz wurde für eine andere Installation ausgestellt ({data.InstallationId}). Die Installations-ID dieses Rechners lautet {expectedInstallationId}.",
                data);
        }

        if (LicenseTypes.RequiresExpiry(data.LicenseType) && data.ExpiresAt is null)
        {
            return LicenseVerificationResult.Reject(LicenseRejection.InconsistentData, "Die Lizenz ist zeitlich begrenzt, enthält aber kein Ablaufdatum.", data);
        }

        if (data.LicenseType == LicenseType.Perpetual && data.ExpiresAt is not null)
        {
            return LicenseVerificationResult.Reject(LicenseRejection.InconsistentData, "Eine unbefristete Lizenz darf kein Ablaufdatum enthalten.", data);
        }

        // An expiry equal to the issue date passes; one day earlier is rejected.
        if (data.ExpiresAt is { } expiresAt && expiresAt < data.IssuedAt)
        {
            return LicenseVerificationResult.Reject(LicenseRejection.InconsistentData, "Das Ablaufdatum liegt vor dem Ausstellungsdatum.", data);
        }

        // A valid result still goes through LicenseEvaluator to decide expiry against today's
        // date.
        return new LicenseVerificationResult(
            true,
            data,
            LicenseRejection.None,
            "Die Lizenz ist gültig signiert.");
    }
}
