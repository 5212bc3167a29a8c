using System.Globalization;

namespace XRechnung.PdfEmbedder.Presentation;

/// <summary>Deutsche Anzeigeformate; fehlende Werte erscheinen als „–“.</summary>
public static class Display
{
    private const string Missing = "–";

    public static CultureInfo German { get; } = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Anzahl mit passender Form, z. B. „1 Dokument“, „3 Dokumente“.</summary>
    public static string Count(int count, string singular, string plural) =>
        count.ToString(German) + " " + (count == 1 ? singular : plural);

    /// <summary>Kurze Dauer, z. B. „0,8 s“, „2 min 5 s“ oder „1 h 3 min“.</summary>
    public static string Duration(TimeSpan duration) => duration.TotalSeconds switch
    {
        < 60 => duration.TotalSeconds.ToString("0.0", German) + " s",
        < 3600 => $"{(int)duration.TotalMinutes} min {duration.Seconds} s",
        _ => $"{(int)duration.TotalHours} h {duration.Minutes} min",
    };

    public static string Text(string? value) => string.IsNullOrWhiteSpace(value) ? Missing : value.Trim();

    /// <summary>Ein Datum aus dem XML (UBL <c>yyyy-MM-dd</c>, CII <c>yyyyMMdd</c>) als <c>dd.MM.yyyy</c>.</summary>
    public static string Date(string? rawDate)
    {
        if (string.IsNullOrWhiteSpace(rawDate))
        {
            return Missing;
        }

        return DateOnly.TryParseExact(rawDate.Trim(), ["yyyy-MM-dd", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy", German)
            : rawDate.Trim();
    }

    /// <summary>Ein Betrag aus dem XML (Dezimalpunkt) in deutscher Schreibweise mit Währung.</summary>
    public static string Amount(string? amount, string? currency)
    {
        if (string.IsNullOrWhiteSpace(amount))
        {
            return Missing;
        }

        var text = decimal.TryParse(amount.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value.ToString("N2", German)
            : amount.Trim();
        return string.IsNullOrWhiteSpace(currency) ? text : text + " " + currency.Trim();
    }

    /// <summary>Rechnungsart (UNTDID 1001) mit deutscher Bezeichnung, sonst der Code.</summary>
    public static string InvoiceType(string? typeCode)
    {
        if (string.IsNullOrWhiteSpace(typeCode))
        {
            return Missing;
        }

        var code = typeCode.Trim();
        var name = code switch
        {
            "326" => "Teilrechnung",
            "380" => "Rechnung",
            "381" => "Gutschrift",
            "384" => "Rechnungskorrektur",
            "389" => "Selbst ausgestellte Rechnung",
            "261" => "Selbst ausgestellte Gutschrift",
            "875" => "Teilrechnung (Bauleistung)",
            "876" => "Teilschlussrechnung (Bauleistung)",
            "877" => "Schlussrechnung (Bauleistung)",
            "751" => "Rechnungsinformation für Buchungszwecke",
            _ => null,
        };
        return name is null ? code : $"{name} ({code})";
    }
}
