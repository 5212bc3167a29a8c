using XRechnung.Core.FileOperations;
using XRechnung.Core.Processing;
using XRechnung.PdfEmbedder.History;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Result status filter of the history page.</summary>
public enum HistoryStatusFilter
{
    /// <summary>
    /// The four members after All line up with the four HistoryResult values.
    /// </summary>
    All,
    Success,
    Warnings,
    Failed,
    Cancelled,
}

/// <summary>Period filter of the history page.</summary>
public enum HistoryPeriodFilter
{
    All,
    Today,
    Last7Days,
    Last30Days,
    ThisYear,
}
