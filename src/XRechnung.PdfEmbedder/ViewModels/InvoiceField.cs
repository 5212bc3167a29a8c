/*
 * A display row that keeps the original XML text for its tooltip.
 */
namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>One label/value pair of the summary.</summary>
public sealed record InvoiceField(string Label, string Value, string? RawValue = null, bool IsMissing = false, bool IsEmphasized = false)
{
	/// <summary>
	/// The tooltip repeats the shown value unless a raw XML value was supplied.
	/// </summary>
	public string? ToolTip => RawValue is null ? Value : $"Wert in der XML-Datei: {RawValue}";
}
