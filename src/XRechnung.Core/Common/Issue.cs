namespace XRechnung.Core.Common;

/// <summary>Schweregrad eines Hinweises.</summary>
public enum IssueSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Ein einzelner Prüfhinweis mit Code, Meldung, optionaler Fundstelle und technischen Details.
/// </summary>
/// <param name="Location">Fundstelle oder Bezug, z. B. <c>#2</c>, eine Dokumentkennung oder ein Elementname.</param>
public sealed record Issue(IssueSeverity Severity, string Code, string Message, string? Location = null, string? Details = null)
{
    public static Issue Error(string code, string message, string? location = null, string? details = null) =>
        new(IssueSeverity.Error, code, message, location, details);

    public static Issue Warning(string code, string message, string? location = null, string? details = null) =>
        new(IssueSeverity.Warning, code, message, location, details);

    public static Issue Info(string code, string message) => new(IssueSeverity.Info, code, message);

    /// <summary>
    /// Gleicher Befund in Eingangs- und Ausgabedatei ergibt denselben Schlüssel (Code, Fundstelle, Meldung).
    /// </summary>
    public string ComparisonKey => Code + "\u001F" + Location + "\u001F" + Message;
}
