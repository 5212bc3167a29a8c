namespace XRechnung.Core.Common;

/// <summary>
/// Fachlicher Fehler mit maschinenlesbarem Code, einer deutschen Meldung für den Anwender
/// und optionalen technischen Details.
/// </summary>
public class XRechnungException : Exception
{
    public XRechnungException(string errorCode, string message, string? technicalDetails = null, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        TechnicalDetails = technicalDetails;
    }

    /// <summary>Fehlercode, z. B. <c>PRE-OUTPUT-EXISTS</c>.</summary>
    public string ErrorCode { get; }

    /// <summary>Meldung für den Anwender (deutsch).</summary>
    public string UserMessage => Message;

    /// <summary>Technische Details für die Fehleranalyse.</summary>
    public string? TechnicalDetails { get; }
}

/// <summary>Die Rechnung ist strukturell nicht (mehr) zum Einbetten geeignet.</summary>
public sealed class InvoiceStructureException(string errorCode, string message)
    : XRechnungException(errorCode, message);

/// <summary>Die geschriebene Ausgabe stimmt nicht mit der geprüften Datei überein.</summary>
public sealed class OutputVerificationException(string errorCode, string message)
    : XRechnungException(errorCode, message);
