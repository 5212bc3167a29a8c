using System.Globalization;
using XRechnung.Licensing.ClockIntegrity;
using XRechnung.Licensing.LicenseModels;

namespace XRechnung.Licensing.LicenseVerification;

/// <summary>
/// Wertet ein Prüfergebnis zeitbezogen aus. Einziger Zeitgeber ist die Systemzeit dieses Computers; das Datum wird
/// hier als Argument übergeben, damit die Auswertung deterministisch testbar bleibt.
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>Ab so vielen Resttagen erscheint die Vorwarnung „bald ablaufend“.</summary>
    public const int ExpiringSoonDays = 30;

    /// <summary>
    /// A fixed culture keeps the date text independent of this machine's culture settings, e.g. 7
    /// March 2025 always becomes "07.03.2025".
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <param name="verification">Ergebnis von <see cref="LicenseVerifier.Verify"/>, oder <c>null</c>, wenn keine Lizenz vorhanden ist.</param>
    /// <param name="today">Aktuelles Datum gemäß Systemzeit.</param>
    /// <param name="clock">
    /// Optionales Ergebnis der Uhrenprüfung. Ist ein Rückrollen der Systemzeit erkannt, führt das bei zeitlich
    /// begrenzten Lizenzen zu <see cref="LicenseStatus.ClockRollback"/>.
    /// </param>
    public static LicenseState Evaluate(LicenseVerificationResult? verification, DateOnly today, ClockCheckResult? clock = null)
    {
        // A missing result means no license was imported, which is reported differently from an
        // invalid one.
        if (verification is null)
        {
            return LicenseState.NoLicense;
        }

        // Rejections may still carry signed data for display, but the status is always Invalid
        // with no day count.
        if (!verification.IsValid || verification.Data is not { } data)
        {
            return new LicenseState(LicenseStatus.Invalid, verification.Data, "Lizenz ungültig", verification.Message, null);
        }

        // One day of grace before issue: issued 10.03 still passes on 09.03, while 08.03 gives
        // NotYetValid. This runs before the permanent branch, so it applies to every license type.
        if (today < data.IssuedAt.AddDays(-1))
        {
            return new LicenseState(
                LicenseStatus.NotYetValid,
                data,
                "Lizenz noch nicht gültig",
                $"Die Lizenz ist ab {Format(data.IssuedAt)} gültig. Bitte prüfen Sie das Systemdatum dieses Computers.",
                null);
        }

        // Permanent licenses skip the rollback check and have no day count. The verifier rejects a
        // permanent license that carries an expiry date.
        if (data.LicenseType == LicenseType.Perpetual)
        {
            return new LicenseState(LicenseStatus.Active, data, "Lizenz aktiv", $"Unbefristete Lizenz für {data.LicenseeDisplayName}.", null);
        }

        // Ab hier ist die Lizenz immer zeitlich begrenzt (Testlizenz oder regulär).

        if (clock is { RollbackDetected: true })
        {
            return new LicenseState(
                LicenseStatus.ClockRollback,
                data,
                "Systemzeit prüfen",
                "Das Systemdatum liegt deutlich vor einem bereits beobachteten Zeitpunkt. Bitte stellen Sie Datum und Uhrzeit korrekt ein; bis dahin ist die Verarbeitung mit einer zeitlich begrenzten Lizenz gesperrt.",
                null);
        }

        // Relies on the verifier rejecting time-limited types that have no expiry date.
        var expiresAt = data.ExpiresAt!.Value;
        // The expiry day itself still counts: expiry 31.03 and today 31.03 gives 0 ("heute letzter
        // Tag"), while 01.04 gives -1, which is expired.
        var daysRemaining = expiresAt.DayNumber - today.DayNumber;

        if (daysRemaining < 0)
        {
            var term = data.LicenseType == LicenseType.Trial ? "Testlizenz" : "Lizenz";
            // Expired keeps the negative count, e.g. -3 three days after expiry.
            return new LicenseState(
                LicenseStatus.Expired,
                data,
                $"{term} abgelaufen",
                $"Die {term} ist am {Format(expiresAt)} abgelaufen. Für die weitere Rechnungsverarbeitung wird eine neue Lizenzdatei benötigt.",
                daysRemaining);
        }

        var remaining = daysRemaining switch
        {
            0 => "heute letzter Tag",
            1 => "noch 1 Tag",
            _ => $"noch {daysRemaining} Tage",
        };

        // Trial licenses never become ExpiringSoon; they report Trial up to and including the last
        // day.
        if (data.LicenseType == LicenseType.Trial)
        {
            return new LicenseState(LicenseStatus.Trial, data, "Testlizenz", $"Testlizenz gültig bis {Format(expiresAt)} ({remaining}).", daysRemaining);
        }

        // The bound is inclusive: 30 days left gives ExpiringSoon, 31 gives Active.
        if (daysRemaining <= ExpiringSoonDays)
        {
            return new LicenseState(
                LicenseStatus.ExpiringSoon,
                data,
                "Lizenz läuft bald ab",
                $"Die Lizenz ist gültig bis {Format(expiresAt)} ({remaining}). Bitte rechtzeitig verlängern.",
                daysRemaining);
        }

        return new LicenseState(LicenseStatus.Active, data, "Lizenz aktiv", $"Lizenz gültig bis {Format(expiresAt)} ({remaining}).", daysRemaining);
    }

    public static string Format(DateOnly date) => date.ToString("dd.MM.yyyy", German);
}
