namespace XRechnung.Core.XmlProcessing;

/// <summary>
/// Wie der Quelltext die Kopfzeile (Deklaration, Encoding, <c>standalone</c>) hatte,
/// damit beim Zurückschreiben nur die Daten wechseln.
/// </summary>
/// <param name="HasXmlDeclaration">Ist überhaupt eine XML-Deklaration vorhanden</param>
/// <param name="DeclaredEncoding">Deklariertes Encoding (<c>null</c> wenn die
/// Deklaration es nicht nennt)</param>
/// <param name="Standalone"><c>yes</c>, <c>no</c> oder <c>null</c> wenn nicht
/// angegeben</param>
/// <param name="HasUtf8Bom">Wurde die Datei mit UTF-8-BOM gelesen</param>
/// <param name="NewLineStyle">Dominanter Zeilenendenstil</param>
public sealed record XmlTextFormat(
    bool HasXmlDeclaration,
    string? DeclaredEncoding,
    string? Standalone,
    bool HasUtf8Bom,
    NewLineStyle NewLineStyle);

/// <summary>
/// Kopfdaten einer Rechnung.
/// </summary>
public sealed record InvoiceHeader
{
    /// <summary>
    /// Dates and amounts stay unparsed text; null means the value was never set.
    /// </summary>
    public string? InvoiceNumber { get; init; }
    public string? IssueDate { get; init; }
    public string? DueDate { get; init; }
    public string? TypeCode { get; init; }
    public string? DocumentCurrencyCode { get; init; }
    public string? BuyerReference { get; init; }
    public string? CustomizationId { get; init; }
    public string? ProfileId { get; init; }
    public string? SellerName { get; init; }
    public string? SellerTradingName { get; init; }
    public string? BuyerName { get; init; }
    public string? BuyerTradingName { get; init; }
    public string? TaxExclusiveAmount { get; init; }
    public string? TaxInclusiveAmount { get; init; }
    public string? TaxInclusiveCurrency { get; init; }
    public string? PayableAmount { get; init; }
    public string? PayableCurrency { get; init; }
    /// <summary>
    /// Stays 0 when never set, which reads the same as an invoice with no lines.
    /// </summary>
    public int LineCount { get; init; }

    /// <summary>
    /// The legal name wins; for example, SellerName "  " and SellerTradingName "Shop" give "Shop",
    /// and two blank values give null.
    /// </summary>
    public string? SellerDisplayName => FirstNonEmpty(SellerName, SellerTradingName);
    public string? BuyerDisplayName => FirstNonEmpty(BuyerName, BuyerTradingName);

    /// <summary>
    /// Whitespace-only counts as empty; the first usable value is returned untrimmed, or null when
    /// none qualifies.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
