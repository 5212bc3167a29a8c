/*
 * Tests the licence pipeline. LicenseCanonicalizer turns LicenseData into a fixed line-based text
 * that is signed. LicenseFileFormat writes data and signature as JSON and parses them strictly.
 * LicenseVerifier rejects files by format, key ID, signature, product, installation and
 * consistency. LicenseEvaluator maps a verification result and a date to a status. Keys are
 * freshly generated P-256 pairs, and Sign uses fixed-length IEEE P1363 signatures over the
 * canonical bytes.
 */
using System.Security.Cryptography;
using XRechnung.Licensing.ClockIntegrity;
using XRechnung.Licensing.InstallationIdentity;
using XRechnung.Licensing.LicenseModels;
using XRechnung.Licensing.LicenseVerification;

namespace XRechnung.Tests.Licensing;

public sealed class LicenseFileTests
{
    /// <summary>
    /// One installation ID built from six fixed bytes is shared by all tests.
    /// </summary>
    private static readonly string InstallationId = InstallationIdFormat.Create(new byte[] { 1, 2, 3, 4, 5, 6 });

    /// <summary>
    /// The default keyId matches none of the generated keys, so tests that reach the signature
    /// check pass publicKey.KeyId. Contact holds a newline and a backslash to exercise escaping.
    /// </summary>
    private static LicenseData Data(string keyId = "0011223344556677", string product = LicenseData.ProductName) => new()
    {
        Product = product,
        LicenseId = "L-1",
        Company = "Muster GmbH",
        Contact = "a\nb\\c",
        InstallationId = InstallationId,
        LicenseType = LicenseType.TimeLimited,
        IssuedAt = new DateOnly(2026, 1, 10),
        ExpiresAt = new DateOnly(2026, 12, 31),
        KeyId = keyId
    };

    /// <summary>A throwaway key signs a file only so that a refusal can be shown.</summary>
    private static string Sign(ECDsa key, LicenseData data) =>
        LicenseFileFormat.Serialize(data, key.SignData(LicenseCanonicalizer.ToCanonicalBytes(data), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    /// <summary>
    /// KeyId is computed by LicensePublicKey from the exported SubjectPublicKeyInfo.
    /// </summary>
    private static LicensePublicKey PublicKey(ECDsa key) => LicensePublicKey.FromSubjectPublicKeyInfo(key.ExportSubjectPublicKeyInfo());

    [Fact]
    public void Canonical_form_has_fixed_order_escapes_and_trailing_newline()
    {
        // The canonical text is a header line followed by key:value lines in fixed order, with
        // newline and backslash escaped. Empty fields such as customerNumber and expiresAt are
        // still written, and the text ends with a newline.
        var text = LicenseCanonicalizer.ToCanonicalString(Data() with { ExpiresAt = null, LicenseType = LicenseType.Perpetual });

        Assert.Equal(
            "XRPE-LICENSE/1\nproduct:XRechnung PDF Embedder\nlicenseId:L-1\ncompany:Muster GmbH\ncontact:a\\nb\\\\c\ncustomerNumber:\n"
            + $"installationId:{InstallationId}\nlicenseType:perpetual\nissuedAt:2026-01-10\nexpiresAt:\nkeyId:0011223344556677\n",
            text);
    }

    [Fact]
    public void Serialized_file_parses_back_to_the_same_data()
    {
        var data = Data();
        // Parse does not verify, so the three signature bytes only need to round-trip.
        var parsed = LicenseFileFormat.Parse(LicenseFileFormat.Serialize(data, new byte[] { 9, 8, 7 }));

        Assert.Equal(data, parsed.Data);
        Assert.Equal(new byte[] { 9, 8, 7 }, parsed.Signature);
        Assert.Equal(LicenseFileFormat.SignatureAlgorithm, parsed.SignatureAlgorithm);
    }

    /// <summary>
    /// The cases are empty text, an array, an unknown format version, a duplicate key, an unknown
    /// property, a wrong type, and an unknown licence type.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("[1]")]
    [InlineData("{\"format\":\"xrpelic/2\"}")]
    [InlineData("{\"format\":\"xrpelic/1\",\"format\":\"xrpelic/1\"}")]
    [InlineData("{\"format\":\"xrpelic/1\",\"extra\":\"x\"}")]
    [InlineData("{\"format\":\"xrpelic/1\",\"licenseType\":1}")]
    [InlineData("{\"format\":\"xrpelic/1\",\"licenseType\":\"forever\"}")]
    public void Parse_refuses_malformed_files(string json)
    {
        Assert.Throws<LicenseFormatException>(() => LicenseFileFormat.Parse(json));
    }

    [Theory]
    [InlineData("\"issuedAt\": \"2026-01-10\"", "\"issuedAt\": \"10.01.2026\"")]
    [InlineData("\"company\": \"Muster GmbH\"", "\"company\": \"\"")]
    [InlineData("\"signature\": \"", "\"signature\": \"!")]
    public void Parse_refuses_bad_values_and_missing_fields(string original, string replacement)
    {
        // The signature is 64 zero bytes. The replacements give a German date format, an empty
        // required field, and a character that is not valid Base64.
        var json = LicenseFileFormat.Serialize(Data(), new byte[64]);
        // This guard keeps Replace from silently doing nothing if the serializer's layout changes.
        Assert.Contains(original, json);

        Assert.Throws<LicenseFormatException>(() => LicenseFileFormat.Parse(json.Replace(original, replacement)));
    }

    [Fact]
    public void Verifier_refuses_a_malformed_file()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var publicKey = PublicKey(key);

        // Non-JSON input is rejected as Format, and no data is returned.
        var result = new LicenseVerifier(publicKey).Verify("kein JSON", InstallationId);

        Assert.False(result.IsValid);
        Assert.Equal(LicenseRejection.Format, result.Rejection);
        Assert.Null(result.Data);
    }

    [Fact]
    public void Verifier_refuses_a_foreign_key_before_the_signature()
    {
        using var vendor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var foreignPublic = PublicKey(foreign);
        using var vendorPublic = PublicKey(vendor);
        // The file carries the foreign key's own KeyId, so the verifier rejects it by key ID
        // before any signature check.
        var file = Sign(foreign, Data(foreignPublic.KeyId));

        var result = new LicenseVerifier(vendorPublic).Verify(file, InstallationId);

        Assert.Equal(LicenseRejection.ForeignKey, result.Rejection);
    }

    [Fact]
    public void Verifier_refuses_altered_content()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var publicKey = PublicKey(key);
        // Changing the expiry after signing breaks the signature, and the altered data is
        // withheld.
        var file = Sign(key, Data(publicKey.KeyId)).Replace("2026-12-31", "2099-12-31");

        var result = new LicenseVerifier(publicKey).Verify(file, InstallationId);

        Assert.Equal(LicenseRejection.Signature, result.Rejection);
        Assert.Null(result.Data);
    }

    [Fact]
    public void Verifier_refuses_another_product_and_another_installation()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var publicKey = PublicKey(key);
        var verifier = new LicenseVerifier(publicKey);
        var otherInstallation = InstallationIdFormat.Create(new byte[] { 6, 5, 4, 3, 2, 1 });

        // Both files are validly signed, so the product and installation checks are reached only
        // after the signature passes.
        var product = verifier.Verify(Sign(key, Data(publicKey.KeyId, "Anderes Produkt")), InstallationId);
        var installation = verifier.Verify(Sign(key, Data(publicKey.KeyId)), otherInstallation);

        Assert.Equal(LicenseRejection.Product, product.Rejection);
        Assert.Equal(LicenseRejection.InstallationMismatch, installation.Rejection);
        Assert.False(installation.IsValid);
    }

    [Fact]
    public void Verifier_refuses_a_perpetual_licence_with_expiry()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var publicKey = PublicKey(key);

        // The licence is perpetual but keeps the 2026-12-31 expiry from Data(), so the fields
        // contradict each other.
        var result = new LicenseVerifier(publicKey).Verify(Sign(key, Data(publicKey.KeyId) with { LicenseType = LicenseType.Perpetual }), InstallationId);

        Assert.Equal(LicenseRejection.InconsistentData, result.Rejection);
    }

    [Fact]
    public void Evaluator_blocks_invalid_expired_not_yet_valid_and_rolled_back_licences()
    {
        var data = Data();
        // A result marked as verified is built directly, so the evaluator is tested without any
        // key.
        var verified = new LicenseVerificationResult(true, data, LicenseRejection.None, "");

        var invalid = LicenseEvaluator.Evaluate(LicenseVerificationResult.Reject(LicenseRejection.Signature, "verändert"), new DateOnly(2026, 6, 1));
        // 2027-01-03 is three days past the 2026-12-31 expiry, so DaysRemaining is -3. The message
        // shows the date in German format.
        var expired = LicenseEvaluator.Evaluate(verified, new DateOnly(2027, 1, 3));
        // 2026-01-08 lies before IssuedAt, which is 2026-01-10.
        var notYet = LicenseEvaluator.Evaluate(verified, new DateOnly(2026, 1, 8));
        // A detected rollback blocks processing even on a date inside the validity period.
        var rollback = LicenseEvaluator.Evaluate(verified, new DateOnly(2026, 6, 1), new ClockCheckResult(true, DateTimeOffset.UtcNow));

        Assert.Equal((LicenseStatus.Invalid, false), (invalid.Status, invalid.AllowsProcessing));
        Assert.Equal((LicenseStatus.Expired, -3, false), (expired.Status, expired.DaysRemaining, expired.AllowsProcessing));
        Assert.Contains("31.12.2026", expired.Message);
        Assert.Equal((LicenseStatus.NotYetValid, false), (notYet.Status, notYet.AllowsProcessing));
        Assert.Equal((LicenseStatus.ClockRollback, false), (rollback.Status, rollback.AllowsProcessing));
        // A null result means that no licence is present and maps to None.
        Assert.Equal(LicenseStatus.None, LicenseEvaluator.Evaluate(null, new DateOnly(2026, 6, 1)).Status);
    }
}
