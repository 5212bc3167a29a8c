using XRechnung.Licensing.LicenseModels;

namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Ergebnis der eigentlichen Prüfung einer Lizenzdatei — <b>ohne Bezug auf das aktuelle Datum</b>. Ein zeitbedingter
/// Ablauf ist hier noch kein Fehler: der Prüfer meldet <see cref="LicenseRejection.None"/>, sobald Signatur, Produkt,
/// Installation, Schlüssel-Kennung und innere Konsistenz stimmen.
/// </summary>
public sealed record LicenseVerificationResult(
    bool IsValid,
    LicenseData? Data,
    LicenseRejection Rejection,
    string Message)
{
    /// <summary>
    /// Data defaults to null. The verifier passes it only after the signature has been checked, so
    /// unsigned content is never handed on.
    /// </summary>
    public static LicenseVerificationResult Reject(LicenseRejection rejection, string message, LicenseData? data = null) =>
        new(false, data, rejection, message);
}
