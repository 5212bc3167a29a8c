namespace XRechnung.Licensing.LicenseModels;

/// <summary>
/// Die lizenzrelevanten Felder (Lizenzdatei <c>xrpelic/1</c>).
/// </summary>
/// <remarks>
/// Enum und Datumswerte werden zum Signieren in feste kanonische Zeichenketten
/// umgewandelt (<see cref="LicenseCanonicalizer"/>).
/// <see cref="Product"/> ist mit <see cref="ProductName"/> vorbelegt.
/// Eine unbefristete Lizenz hat kein <see cref="ExpiresAt"/>.
/// </remarks>
public sealed record LicenseData
{
    /// <summary>Fester Produktname für <see cref="Product"/>.</summary>
    public const string ProductName = "XRechnung PDF Embedder";

    /// <summary>Produktname; Teil der signierten Angaben.</summary>
    public string Product { get; init; } = ProductName;

    /// <summary>Einmalige, vom Lizenzverwalter vergebene Lizenzkennung.</summary>
    public required string LicenseId { get; init; }

    /// <summary>Name des Kunden oder Unternehmens.</summary>
    public required string Company { get; init; }

    /// <summary>Optionale Kontaktangabe (Name, E-Mail).</summary>
    public string? Contact { get; init; }

    /// <summary>Optionale interne Kundennummer.</summary>
    public string? CustomerNumber { get; init; }

    /// <summary>Installations-ID im Format <c>XRPE-XXXX-XXXX-XXXX-XXXX</c>.</summary>
    public required string InstallationId { get; init; }

    /// <summary>Lizenztyp.</summary>
    public required LicenseType LicenseType { get; init; }

    /// <summary>Ausstellungsdatum.</summary>
    public required DateOnly IssuedAt { get; init; }

    /// <summary>
    /// Ablaufdatum; bei einer unbefristeten Lizenz <c>null</c>.
    /// </summary>
    public DateOnly? ExpiresAt { get; init; }

    /// <summary>Kennung des Signierschlüssels.</summary>
    public required string KeyId { get; init; }

    /// <summary>Anzeigename des Lizenznehmers in der Oberfläche (wie in der Datei).</summary>
    public string LicenseeDisplayName => Company;
}
