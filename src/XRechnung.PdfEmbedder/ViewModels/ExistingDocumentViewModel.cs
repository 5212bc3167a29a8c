/*
 * Converts one parsed document reference into fixed display strings: position, ID, kind, an
 * embedded flag, a title and a details line, all computed once in the constructor.
 */
using XRechnung.Core.Common;
using XRechnung.Core.XmlProcessing;
using XRechnung.PdfEmbedder.Presentation;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>One <c>cac:AdditionalDocumentReference</c>, presented as the entity it is.</summary>
public sealed class ExistingDocumentViewModel
{
	public ExistingDocumentViewModel(DocumentReferenceInfo info)
	{
		Position = info.Position;
		Id = Display.Text(info.Id);
		Kind = info.KindDisplayName;
		IsEmbedded = info.HasEmbeddedDocument;
		// The title falls back from file name to description to ID, and finally to a numbered
		// placeholder such as "Dokumentreferenz 2".
		Title = info.FileName ?? info.Description ?? info.Id ?? $"Dokumentreferenz {info.Position}";
		// Embedded documents show their MIME type and decoded size. Other references show the
		// external URI, else the document type code, else "Referenz ohne Anhang".
		Details = info.HasEmbeddedDocument
			? $"{info.MimeCode ?? "MIME-Typ fehlt"} · {ByteSize.Format(info.DecodedSize)}"
			: info.ExternalUri ?? (info.DocumentTypeCode is null
				? "Referenz ohne Anhang"
				: $"Dokumenttyp {info.DocumentTypeCode}");
		Description = info.Description;
	}

	public int Position { get; }

	public string Id { get; }

	public string Kind { get; }

	public bool IsEmbedded { get; }

	public string Title { get; }

	public string Details { get; }

	public string? Description { get; }
}
