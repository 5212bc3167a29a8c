using System.Security.Cryptography;

namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Hersteller-<b>Signierschlüssel</b> (ECDSA P-256) in der Kundenanwendung. Enthält bewusst <b>nur den öffentlichen
/// Schlüssel</b>.
/// </summary>
public sealed class LicensePublicKey : IDisposable
{
    private const string NistP256Oid = "1.2.840.10045.3.1.7";

    private readonly ECDsa _ecdsa;

    private LicensePublicKey(ECDsa ecdsa, byte[] subjectPublicKeyInfo)
    {
        _ecdsa = ecdsa;
        SubjectPublicKeyInfo = subjectPublicKeyInfo;
        KeyId = KeyFingerprint.ComputeKeyId(subjectPublicKeyInfo);
        Fingerprint = KeyFingerprint.ComputeFingerprint(subjectPublicKeyInfo);
    }

    /// <summary>DER-Blob (SubjectPublicKeyInfo), mit dem die Schlüssel-Kennung berechnet wird.</summary>
    public byte[] SubjectPublicKeyInfo { get; }

    /// <summary>Kurzform des Schlüssels (die ersten 8 Byte des SHA-256-Hashes, hexadezimal).</summary>
    public string KeyId { get; }

    /// <summary>Vollständiger gruppierter Fingerabdruck (zur Anzeige).</summary>
    public string Fingerprint { get; }

    /// <summary>
    /// Lädt einen <b>öffentlichen</b> ECDSA-P-256-Schlüssel aus PEM. Ein privater Schlüssel (<c>-----BEGIN PRIVATE
    /// KEY-----</c>) wird abgelehnt.
    /// </summary>
    public static LicensePublicKey FromPem(string pem)
    {
        // This is a plain text check before parsing. Any PEM containing this text is refused,
        // including "EC PRIVATE KEY" and "ENCRYPTED PRIVATE KEY".
        if (pem.Contains("PRIVATE KEY", StringComparison.Ordinal))
        {
            throw new CryptographicException("Es wurde ein privater Schlüssel übergeben. Die Kundenanwendung darf nur den öffentlichen Schlüssel enthalten.");
        }

        // The ECDsa instance passes to the new object only on success; every failure path disposes
        // it.
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(pem.AsSpan());
            EnsureP256(ecdsa);
            // The key ID is computed over the re-exported DER, not over the caller's text.
            return new LicensePublicKey(ecdsa, ecdsa.ExportSubjectPublicKeyInfo());
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>Erzeugt den Schlüssel aus einem SubjectPublicKeyInfo-DER-Blob.</summary>
    public static LicensePublicKey FromSubjectPublicKeyInfo(byte[] subjectPublicKeyInfo)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            // The count of bytes read is ignored. Because of the re-export below, the stored blob
            // and key ID come from the imported key, not from the passed array.
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            EnsureP256(ecdsa);
            return new LicensePublicKey(ecdsa, ecdsa.ExportSubjectPublicKeyInfo());
        }
        catch
        {
            ecdsa.Dispose();
            throw;
        }
    }

    /// <summary>Schlüssel als öffentlicher PEM-Block.</summary>
    public string ExportPem() => _ecdsa.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// Prüft eine Signatur über <paramref name="data"/>. Erwartet wird das rohe Fixed-Field-Format
    /// <b>r‖s</b> (je 32 Byte für P-256, 64 Byte insgesamt) über den SHA-256 der Daten.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // For P-256 the r‖s form is exactly 64 bytes; any other length is rejected without calling
        // the library.
        if (signature.Length != 64)
        {
            return false;
        }

        try
        {
            return _ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // Malformed signatures give false instead of an exception, so the caller sees a plain
            // signature rejection.
            return false;
        }
    }

    private static void EnsureP256(ECDsa ecdsa)
    {
        var parameters = ecdsa.ExportParameters(false);
        // The curve is accepted by OID or by either friendly name that platforms report for it.
        var isP256 = parameters.Curve.Oid?.Value == NistP256Oid
            || string.Equals(parameters.Curve.Oid?.FriendlyName, "nistP256", StringComparison.OrdinalIgnoreCase)
            || string.Equals(parameters.Curve.Oid?.FriendlyName, "ECDSA_P256", StringComparison.OrdinalIgnoreCase);

        if (!isP256 || ecdsa.KeySize != 256)
        {
            throw new CryptographicException("Der Schlüssel ist kein ECDSA-P-256-Schlüssel.");
        }
    }

    /// <summary>
    /// After disposal, Verify and ExportPem no longer work. LicenseVerifier uses the key but never
    /// disposes it.
    /// </summary>
    public void Dispose() => _ecdsa.Dispose();
}
