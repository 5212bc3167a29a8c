namespace XRechnung.Licensing.LicenseModels;

/// <summary>Syntaktisch zerlegte Lizenzdatei (die Signierdaten ergeben sich erst durch Kanonisierung von <see cref="Data"/>).</summary>
public sealed record ParsedLicenseFile(
    LicenseData Data,
    byte[] Signature,
    string SignatureAlgorithm);
