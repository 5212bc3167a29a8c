namespace XRechnung.Core.Pdf;

/// <summary>A cross-reference entry: either a direct offset or a position inside an object stream.</summary>
internal readonly record struct XrefEntry(bool Compressed, long Offset, int Generation, int StreamNumber, int IndexInStream);

/// <summary>A document page (decoded leaf of the page tree).</summary>
internal sealed record PdfPage(int Number, int Generation, PdfDictionary Dictionary, PdfDictionary Resources,
    double[] VisibleBox, int Rotate);
