namespace XRechnung.Core.FileOperations;

/// <summary>
/// Regeln für Datei- und Pfadangaben. Dateinamen werden nach den Windows-Regeln geprüft, damit
/// eine Ausgabe auch dort gespeichert werden kann.
/// </summary>
public static class PathRules
{
    private static readonly char[] InvalidNameChars =
        [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(static c => (char)c), .. Path.GetInvalidFileNameChars()];

    private static readonly HashSet<string> ReservedNames = new(
        ["CON", "PRN", "AUX", "NUL",
         .. Enumerable.Range(1, 9).Select(static i => "COM" + i),
         .. Enumerable.Range(1, 9).Select(static i => "LPT" + i)],
        StringComparer.OrdinalIgnoreCase);

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Prüft einen Dateinamen; liefert <c>null</c>, wenn er zulässig ist, sonst den Grund.</summary>
    public static string? ValidateFileName(string fileName, string requiredExtension)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "Bitte einen Dateinamen angeben.";
        }

        if (fileName.IndexOfAny(InvalidNameChars) >= 0)
        {
            return "Der Dateiname enthält unzulässige Zeichen (\\ / : * ? \" < > |).";
        }

        if (fileName.EndsWith('.') || fileName.EndsWith(' ') || fileName.StartsWith(' '))
        {
            return "Der Dateiname darf nicht mit einem Punkt oder Leerzeichen enden oder mit einem Leerzeichen beginnen.";
        }

        if (ReservedNames.Contains(fileName.Split('.')[0].TrimEnd()))
        {
            return "Der Dateiname ist unter Windows reserviert. Bitte einen anderen Namen wählen.";
        }

        if (fileName.Length > 255)
        {
            return "Der Dateiname ist zu lang.";
        }

        if (!fileName.EndsWith(requiredExtension, StringComparison.OrdinalIgnoreCase)
            || fileName.Length == requiredExtension.Length)
        {
            return $"Der Dateiname muss auf „{requiredExtension}“ enden.";
        }

        return null;
    }

    /// <summary>Ob zwei Angaben dieselbe Datei bezeichnen (unter Windows ohne Beachtung der Groß-/Kleinschreibung).</summary>
    public static bool AreSamePath(string a, string b)
    {
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                PathComparison);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Bereinigt einen eingegebenen oder eingefügten Pfad (Leerraum, Anführungszeichen) und liefert
    /// den vollständigen Pfad, sonst <c>null</c> und den Grund.
    /// </summary>
    public static string? TryNormalizeInputPath(string? input, out string? error)
    {
        error = null;
        string text = (input ?? string.Empty).Trim().Trim('"').Trim();
        if (text.Length == 0)
        {
            error = "Bitte einen Dateipfad eingeben.";
            return null;
        }

        if (text.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || text.IndexOfAny(['<', '>', '|', '?', '*']) >= 0)
        {
            error = "Der Pfad enthält unzulässige Zeichen.";
            return null;
        }

        if (!Path.IsPathFullyQualified(text))
        {
            error = "Bitte den vollständigen Pfad angeben (mit Laufwerk bzw. Ordner).";
            return null;
        }

        try
        {
            return Path.GetFullPath(text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            error = "Der Pfad ist ungültig.";
            return null;
        }
    }

    /// <summary>Vorschlag für die neue XRechnung, z. B. „Rechnung_mit_Anlagen.xml“ zu „Rechnung.xml“.</summary>
    public static string SuggestOutputFileName(string invoiceFileName) =>
        Path.GetFileNameWithoutExtension(invoiceFileName) + "_mit_Anlagen.xml";

    /// <summary>Der Pfad selbst, wenn frei, sonst die erste freie Variante „Name (2).xml“, „Name (3).xml“ …</summary>
    public static string MakeUniqueFilePath(string path)
    {
        string directory = Path.GetDirectoryName(path) ?? string.Empty;
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        string candidate = path;
        for (int number = 2; File.Exists(candidate) || Directory.Exists(candidate); number++)
        {
            candidate = Path.Combine(directory, $"{name} ({number}){extension}");
        }

        return candidate;
    }
}
