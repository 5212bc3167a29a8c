using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace XRechnung.Core.Pdf;

/// <summary>
/// Ergebnis der Einbrennung.
/// </summary>
/// <param name="OutputPath">Pfad der neuen Datei.</param>
/// <param name="PageCount">Anzahl der gestempelten Seiten.</param>
/// <param name="Length">Groesse der neuen Datei.</param>
/// <param name="Sha256">SHA-256-Fingerabdruck der neuen Datei.</param>
public sealed record PdfWatermarkResult(string OutputPath, int PageCount, long Length, string Sha256);

/// <summary>
/// Fehler bei der Einbrennung eines Wasserzeichens in ein PDF-Dokument.
/// </summary>
/// <param name="message">Meldung für den Nutzer.</param>
/// <param name="technicalDetails">Technische Details.</param>
/// <param name="inner">Innere Ausnahme.</param>
public sealed class PdfWatermarkException(string message, string? technicalDetails = null, Exception? inner = null)
    : XRechnung.Core.Common.XRechnungException("PDF-WATERMARK", message, technicalDetails, inner);
