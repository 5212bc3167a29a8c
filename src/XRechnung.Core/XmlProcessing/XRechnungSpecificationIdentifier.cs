/*
 * Classifies a BT-24 customization ID into a specification family by trying fixed, anchored,
 * case-sensitive patterns in turn, and reports the version, a display name and the support status.
 * Classify trims the ID and tests the extension, CVD, current and legacy XRechnung patterns. It
 * then tests Peppol BIS, then a bare EN 16931 prefix, and falls back to Unknown. Create derives
 * the supported and outdated flags from the captured version, but only for the three current
 * XRechnung patterns.
 */
using System;
using System.Text.RegularExpressions;

namespace XRechnung.Core.XmlProcessing;

/// <summary>Fachliche Spezifikationsfamilie einer Rechnung.</summary>
public enum SpecificationFamily
{
    /// <summary>BT-24 fehlt.</summary>
    Missing,

    /// <summary>XRechnung Standard.</summary>
    XRechnung,

    /// <summary>XRechnung Extension.</summary>
    XRechnungExtension,

    /// <summary>XRechnung CVD.</summary>
    XRechnungCvd,

    /// <summary>PEPPOL BIS Billing 3.0.</summary>
    PeppolBis,

    /// <summary>Andere EN-16931-Spezifikation.</summary>
    En16931Other,

    /// <summary>Unbekannte Spezifikation.</summary>
    Unknown,
}

/// <summary>Ergebnis der Spezifikationserkennung.</summary>
public sealed record SpecificationInfo(
    SpecificationFamily Family,
    string? CustomizationId,
    string? XRechnungVersion,
    string DisplayName,
    bool IsSupportedXRechnungVersion,
    bool IsOutdated)
{
    /// <summary>Derzeit von diesem Projekt unterstützte XRechnung-Hauptversion.</summary>
    public const string SupportedXRechnungVersion = "3.0";

    /// <summary>True für jede XRechnung-Familie.</summary>
    public bool IsXRechnung => Family is
        SpecificationFamily.XRechnung or
        SpecificationFamily.XRechnungCvd or
        SpecificationFamily.XRechnungExtension;
}

/// <summary>Erkennt XRechnung, CVD, Extension, Peppol, EN 16931 und unbekannte Spezifikationen.</summary>
public static partial class SpecificationIdentifier
{
    private const string En16931 = "urn:cen.eu:en16931:2017";

    /// <summary>
    /// The named group v captures the major.minor XRechnung version. The pattern \d+\.\d+ also
    /// accepts forms such as 3.00.
    /// </summary>
    [GeneratedRegex(@"^urn:cen\.eu:en16931:2017#compliant#urn:xeinkauf\.de:kosit:xrechnung_(?<v>\d+\.\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex XRechnungStandard();

    [GeneratedRegex(@"^urn:cen\.eu:en16931:2017#compliant#urn:xeinkauf\.de:kosit:xrechnung_(?<v>\d+\.\d+)#conformant#urn:xeinkauf\.de:kosit:extension:xrechnung_(?<v2>\d+\.\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex XRechnungExtension();

    [GeneratedRegex(@"^urn:cen\.eu:en16931:2017#compliant#urn:xeinkauf\.de:kosit:xrechnung_(?<v>\d+\.\d+)#compliant#urn:xeinkauf\.de:kosit:xrechnung:cvd_(?<cvd>\d+\.\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex XRechnungCvd();

    [GeneratedRegex(@"^urn:cen\.eu:en16931:2017#compliant#urn:xoev-de:kosit:standard:xrechnung_(?<v>\d+\.\d+)(#conformant#urn:xoev-de:kosit:extension:xrechnung_\d+\.\d+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex XRechnungLegacy();

    [GeneratedRegex(@"^urn:cen\.eu:en16931:2017#compliant#urn:fdc:peppol\.eu:2017:poacc:billing:3\.0$", RegexOptions.CultureInvariant)]
    private static partial Regex PeppolBis();

    /// <summary>Klassifiziert eine BT-24-Kennung. Keine XML-Syntaxprüfung.</summary>
    public static SpecificationInfo Classify(string? customizationId)
    {
        // Null, empty and whitespace-only IDs all count as missing, and no version is reported for
        // them.
        if (string.IsNullOrWhiteSpace(customizationId))
        {
            return new SpecificationInfo(SpecificationFamily.Missing, null, null, "Keine Spezifikationskennung (BT-24 fehlt)", false, false);
        }

        // Trimming lets IDs with surrounding whitespace pass the anchored patterns; matching
        // itself stays case-sensitive.
        var id = customizationId.Trim();
        var match = XRechnungExtension().Match(id);
        if (match.Success)
        {
            var version = match.Groups["v"].Value;
            // Only the base version v is reported. The extension version v2 must match but is not
            // used.
            return Create(SpecificationFamily.XRechnungExtension, id, version, $"XRechnung {version} Extension");
        }

        match = XRechnungCvd().Match(id);
        if (match.Success)
        {
            var version = match.Groups["v"].Value;
            return Create(SpecificationFamily.XRechnungCvd, id, version, $"XRechnung {version} CVD {match.Groups["cvd"].Value}");
        }

        match = XRechnungStandard().Match(id);
        if (match.Success)
        {
            var version = match.Groups["v"].Value;
            return Create(SpecificationFamily.XRechnung, id, version, $"XRechnung {version}");
        }

        match = XRechnungLegacy().Match(id);
        if (match.Success)
        {
            var version = match.Groups["v"].Value;
            // Legacy IDs are flagged as outdated and unsupported whatever their captured version,
            // without going through Create.
            return new SpecificationInfo(SpecificationFamily.XRechnung, id, version, $"XRechnung {version} (veraltete Version)", false, true);
        }

        if (PeppolBis().IsMatch(id))
        {
            return new SpecificationInfo(SpecificationFamily.PeppolBis, id, null, "Peppol BIS Billing 3.0", false, false);
        }

        // Reached only when no pattern above matched, for example an EN 16931 ID with a different
        // compliant suffix.
        if (id.StartsWith(En16931, StringComparison.Ordinal))
        {
            return new SpecificationInfo(SpecificationFamily.En16931Other, id, null, "EN 16931 (sonstige Spezifikation)", false, false);
        }

        return new SpecificationInfo(SpecificationFamily.Unknown, id, null, "Unbekannte Spezifikationskennung", false, false);
    }

    private static SpecificationInfo Create(SpecificationFamily family, string id, string version, string displayName)
    {
        // Exact string comparison: "3.0" counts as current, but "3.00" does not, even though
        // Version parses it as 3.0.
        var current = version == SpecificationInfo.SupportedXRechnungVersion;
        // Example: "2.3" parses below 3.0, so it is outdated. "3.1" is neither current nor
        // outdated and gets the unchecked-version suffix, and so does "3.00".
        var outdated = !current && Version.TryParse(version, out var parsed) && parsed < new Version(3, 0);
        if (!current && !outdated)
        {
            displayName += " (nicht geprüfte Version)";
        }

        return new SpecificationInfo(family, id, version, displayName, current, outdated);
    }
}
