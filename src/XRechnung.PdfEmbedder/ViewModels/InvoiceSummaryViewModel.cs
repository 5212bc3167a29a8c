/*
 * Builds a read-only summary of an analysed invoice for display. The constructor formats every
 * header value once, through Display and ByteSize, and groups the results into an ordered list of
 * main fields and a list of technical fields for a view to bind to. Labels switch to credit-note
 * wording when the analysis says so. Optional rows are added only when their value is present.
 * Each row carries a missing flag and, where useful, the raw XML text for its tooltip.
 */
using XRechnung.Core.Common;
using XRechnung.Core.XmlProcessing;
using XRechnung.PdfEmbedder.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>
/// A loaded invoice, prepared for display with German labels, its technical details
/// and the number of existing attachments.
/// </summary>
public sealed class InvoiceSummaryViewModel
{
	public InvoiceSummaryViewModel(InvoiceAnalysis analysis)
	{
		InvoiceHeader header = analysis.Header;
		Analysis = analysis;

		InvoiceNumber = Display.Text(header.InvoiceNumber);
		IssueDate = Display.Date(header.IssueDate);
		Seller = Display.Text(header.SellerDisplayName);
		Buyer = Display.Text(header.BuyerDisplayName);
		// The amount currency falls back to the document currency when the gross amount has none.
		// It is also the fallback currency for the payable amount below.
		string? amountCurrency = header.TaxInclusiveCurrency ?? header.DocumentCurrencyCode;
		Amount = Display.Amount(header.TaxInclusiveAmount, amountCurrency);
		Currency = Display.Text(header.DocumentCurrencyCode);

		FileName = analysis.FileName;
		FilePath = analysis.FilePath;
		FileSize = ByteSize.Format(analysis.FileSize);
		Format = analysis.FormatDisplayName;
		Specification = analysis.Specification.DisplayName;
		CustomizationId = Display.Text(header.CustomizationId);
		ExistingAttachmentCount = analysis.EmbeddedAttachmentCount;
		IsCreditNote = analysis.IsCreditNote;

		// List order is display order.
		var fields = new List<InvoiceField>
		{
			Field(IsCreditNote ? "Gutschriftnummer" : "Rechnungsnummer", header.InvoiceNumber, emphasized: true),
			new(IsCreditNote ? "Gutschriftdatum" : "Rechnungsdatum", IssueDate, header.IssueDate,
				string.IsNullOrWhiteSpace(header.IssueDate)),
			Field("Rechnungsart", Display.InvoiceType(header.TypeCode), raw: header.TypeCode,
				missing: string.IsNullOrWhiteSpace(header.TypeCode)),
			Field("Rechnungssteller", header.SellerDisplayName),
			Field("Rechnungsempfänger", header.BuyerDisplayName),
			new("Rechnungsbetrag (brutto)", Amount, header.TaxInclusiveAmount,
				string.IsNullOrWhiteSpace(header.TaxInclusiveAmount), IsEmphasized: true),
		};

		// The payable amount gets its own row only when it is present and its text differs from
		// the gross amount. For example, 119.00 against 100.00 adds a row. The comparison is on
		// strings, not numbers.
		if (!string.IsNullOrWhiteSpace(header.PayableAmount) && header.PayableAmount != header.TaxInclusiveAmount)
		{
			fields.Add(new("Zahlbetrag",
				Display.Amount(header.PayableAmount, header.PayableCurrency ?? amountCurrency),
				header.PayableAmount, IsMissing: false));
		}

		fields.Add(Field("Währung", header.DocumentCurrencyCode));
		// The due date row is added only when a due date exists, so it is never shown as missing.
		if (!string.IsNullOrWhiteSpace(header.DueDate))
		{
			fields.Add(new("Fälligkeitsdatum", Display.Date(header.DueDate), header.DueDate, IsMissing: false));
		}
		// The buyer reference is always listed and is flagged missing when blank.
		fields.Add(Field("Käuferreferenz (Leitweg-ID)", header.BuyerReference));
		Fields = fields;

		// The file size tooltip shows the exact byte count from FormatExact beside the rounded
		// size.
		TechnicalFields =
		[
			new("Erkanntes Format", Format, null, false),
			new("Spezifikation", Specification, null, false),
			new("Customization-ID (BT-24)", CustomizationId, null,
				string.IsNullOrWhiteSpace(header.CustomizationId)),
			new("Vorhandene Anhänge", Display.Count(ExistingAttachmentCount,
				"eingebettetes Dokument", "eingebettete Dokumente"), null, false),
			new("Rechnungspositionen", header.LineCount.ToString(Display.German), null, false),
			new("Dateiname", FileName, null, false),
			new("Dateigröße", FileSize, ByteSize.FormatExact(analysis.FileSize), false),
		];
	}

	public InvoiceAnalysis Analysis { get; }

	public string InvoiceNumber { get; }

	public string IssueDate { get; }

	public string Seller { get; }

	public string Buyer { get; }

	public string Amount { get; }

	public string Currency { get; }

	public string FileName { get; }

	public string FilePath { get; }

	public string FileSize { get; }

	public string Format { get; }

	public string Specification { get; }

	public string CustomizationId { get; }

	public int ExistingAttachmentCount { get; }

	public bool IsCreditNote { get; }

	public IReadOnlyList<InvoiceField> Fields { get; }

	/// <summary>Format, specification, attachments, line count and file details.</summary>
	public IReadOnlyList<InvoiceField> TechnicalFields { get; }

	/// <summary>
	/// Built from the already formatted values, so any placeholders for missing data appear here
	/// too.
	/// </summary>
	public string ShortSummary => $"{InvoiceNumber} · {Seller} → {Buyer} · {Amount}";

	/// <summary>
	/// Missing defaults to "value is blank". Callers pass it explicitly when the displayed text
	/// differs from the checked raw value, as for the invoice type code.
	/// </summary>
	private static InvoiceField Field(string label, string? value, bool emphasized = false, string? raw = null,
		bool? missing = null) =>
		new(label, Display.Text(value), raw, missing ?? string.IsNullOrWhiteSpace(value), emphasized);
}
