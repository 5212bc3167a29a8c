/*
 * Declares an internal, sealed exception that only carries a caller-supplied message.
 */
namespace XRechnung.Core.Pdf;

internal sealed class PdfUnsupportedException(string message) : Exception(message);
