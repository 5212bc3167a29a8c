using XRechnung.Core.XmlProcessing;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Loading state of the invoice area.</summary>
public enum InvoiceLoadState
{
    /// <summary>No invoice is loaded.</summary>
    Empty,

    /// <summary>An invoice file is being read.</summary>
    Loading,

    /// <summary>An invoice is loaded.</summary>
    Loaded,

    /// <summary>Loading failed.</summary>
    Failed,
}
