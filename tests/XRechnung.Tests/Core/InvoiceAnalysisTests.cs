/*
 * Tests InvoiceAnalyzer, InvoiceSchemaValidator and AttachmentRules on sample invoices from Data
 * and on files and analyses built in the test. The analyzer result carries the format, syntax,
 * specification, header fields, document references, hash, size and issues, and CanEmbed
 * summarises whether the file may receive attachments. Broken XML, a non-invoice UBL document and
 * an oversized file all give CanEmbed false. AttachmentRules works on a finished InvoiceAnalysis
 * alone, so its test builds one by hand.
 */
using System.Security.Cryptography;
using XRechnung.Core.Common;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Tests.Core;

public sealed class InvoiceAnalysisTests
{
    [Fact]
    public void Valid_ubl_invoice_is_analysed_and_can_embed()
    {
        using var folder = new TestFolder();
        var path = folder.CopyData("ubl-invoice.xml");

        var analysis = new InvoiceAnalyzer().Analyze(path);

        // Only issues of Info severity are allowed for the valid sample.
        Assert.DoesNotContain(analysis.Issues, i => i.Severity != IssueSeverity.Info);
        Assert.Equal((DocumentFormat.UblInvoice, InvoiceSyntax.Ubl), (analysis.Format, analysis.Syntax));
        Assert.Equal(SpecificationFamily.XRechnung, analysis.Specification.Family);
        Assert.Equal("3.0", analysis.Specification.XRechnungVersion);
        // The payable amount is kept as the text of the source, "119.00", and is not turned into a
        // number.
        Assert.Equal(("RE-2026-001", "Muster Lieferant GmbH", "Stadt Musterhausen", "119.00", 1),
            (analysis.Header.InvoiceNumber, analysis.Header.SellerDisplayName, analysis.Header.BuyerDisplayName, analysis.Header.PayableAmount, analysis.Header.LineCount));
        var reference = Assert.Single(analysis.DocumentReferences);
        // The existing reference is listed without embedded content; Position counts from 1.
        Assert.Equal(("Anlage-1", "Lieferschein", DocumentReferenceKind.ReferenceOnly, 1), (reference.Id, reference.Description, reference.Kind, reference.Position));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), analysis.Sha256);
        Assert.Equal(new FileInfo(path).Length, analysis.FileSize);
        // The line ending of the source is detected as LF.
        Assert.Equal(NewLineStyle.Lf, analysis.TextFormat!.NewLineStyle);
        Assert.True(analysis.CanEmbed);
    }

    [Fact]
    public void Cii_invoice_and_ubl_credit_note_are_recognised()
    {
        using var folder = new TestFolder();

        var cii = new InvoiceAnalyzer().Analyze(folder.CopyData("cii-invoice.xml"));
        var creditNote = new InvoiceAnalyzer().Analyze(folder.CopyData("ubl-creditnote.xml"));

        Assert.Equal((DocumentFormat.Cii, InvoiceSyntax.Cii, false), (cii.Format, cii.Syntax, cii.IsCreditNote));
        Assert.Equal(("RE-2026-002", "Muster Lieferant GmbH", 1), (cii.Header.InvoiceNumber, cii.Header.SellerDisplayName, cii.Header.LineCount));
        Assert.Equal(SpecificationFamily.XRechnung, cii.Specification.Family);
        Assert.Empty(cii.DocumentReferences);
        Assert.True(cii.CanEmbed);
        Assert.Equal((DocumentFormat.UblCreditNote, InvoiceSyntax.Ubl, true, "GS-2026-007"),
            (creditNote.Format, creditNote.Syntax, creditNote.IsCreditNote, creditNote.Header.InvoiceNumber));
        Assert.True(creditNote.CanEmbed);
    }

    [Fact]
    public void Non_xml_file_and_other_ubl_document_are_refused()
    {
        using var folder = new TestFolder();
        var text = folder.File("notiz.xml");
        File.WriteAllText(text, "Dies ist keine XRechnung.");
        var order = folder.File("order.xml");
        // This is well-formed UBL, but an Order and not an invoice or credit note, so it is
        // recognised as another UBL document and refused.
        File.WriteAllText(order, "<Order xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Order-2\"><ID>1</ID></Order>");

        var broken = new InvoiceAnalyzer().Analyze(text);
        var other = new InvoiceAnalyzer().Analyze(order);

        Assert.False(broken.IsWellFormed);
        Assert.Equal(DocumentFormat.Unknown, broken.Format);
        Assert.Contains(broken.Issues, i => i.Code == "XML-WELLFORMED" && i.Severity == IssueSeverity.Error);
        Assert.False(broken.CanEmbed);
        Assert.Equal(DocumentFormat.OtherUblDocument, other.Format);
        Assert.Contains(other.Issues, i => i.Code == "FORMAT-UBL-OTHER");
        Assert.False(other.CanEmbed);
    }

    [Fact]
    public void Invoice_over_the_size_limit_is_refused()
    {
        using var folder = new TestFolder();
        var path = folder.File("gross.xml");
        // The sample is split after its document description and one embedded attachment is
        // inserted there, with a base64 body of 101 chunks of 1 MiB each.
        var parts = File.ReadAllText(folder.CopyData("ubl-invoice.xml")).Split("</cbc:DocumentDescription>");
        using (var writer = new StreamWriter(path))
        {
            writer.Write(parts[0] + "</cbc:DocumentDescription><cac:Attachment><cbc:EmbeddedDocumentBinaryObject mimeCode=\"application/pdf\" filename=\"gross.pdf\">JVBERi0x");
            var chunk = new string('A', 1024 * 1024);
            // Chunks go through the StreamWriter, so the large text is never built in memory as a
            // whole.
            for (var i = 0; i < 101; i++) writer.Write(chunk);
            writer.Write("</cbc:EmbeddedDocumentBinaryObject></cac:Attachment>" + parts[1]);
        }

        var analysis = new InvoiceAnalyzer().Analyze(path);

        Assert.Contains(analysis.Issues, i => i.Severity == IssueSeverity.Error);
        Assert.False(analysis.CanEmbed);
    }

    [Fact]
    public void Schema_check_passes_a_valid_file_and_reports_a_schema_error_with_its_line()
    {
        using var folder = new TestFolder();
        var valid = folder.CopyData("ubl-invoice.xml");
        var invalid = folder.File("falsch.xml");
        File.WriteAllText(invalid, File.ReadAllText(valid).Replace("<cbc:IssueDate>2026-11-30</cbc:IssueDate>", "<cbc:IssueDate>30.11.2026</cbc:IssueDate>"));
        var validator = new InvoiceSchemaValidator();

        var passed = validator.Validate(valid);
        var failed = validator.Validate(invalid);

        Assert.True(passed.IsValid, string.Join("; ", passed.Errors));
        // The CII sample must also pass, so the validator picks the schema to match the syntax.
        Assert.True(validator.Validate(folder.CopyData("cii-invoice.xml")).IsValid);
        Assert.False(failed.IsValid);
        Assert.Equal(5, Assert.Single(failed.Errors).LineNumber);
    }

    [Fact]
    public void Attachment_rules_report_each_broken_reference()
    {
        // The local helper builds an embedded reference with a size of 10 and a PDF signature
        // unless a test overrides them.
        DocumentReferenceInfo Embedded(int position, string? id, string? mime, string? fileName, long size = 10, bool? pdf = true) => new()
        {
            Position = position, Id = id, MimeCode = mime, FileName = fileName, HasEmbeddedDocument = true, EmbeddedCount = 1,
            DecodedSize = size, HasPdfSignature = pdf,
        };
        // In this hand-built analysis the references carry, in turn: a blank ID with two
        // descriptions, a valid PDF, a copy of that ID and file name differing in case and spacing
        // with no MIME code, a zip with a blank name, an empty PDF and one without a PDF
        // signature.
        var analysis = new InvoiceAnalysis
        {
            FilePath = "/x/rechnung.xml", FileSize = 1, Sha256 = "", LastWriteTimeUtc = DateTime.UtcNow, Format = DocumentFormat.UblInvoice,
            IsWellFormed = true, Specification = SpecificationIdentifier.Classify(null), Issues = [],
            DocumentReferences =
            [
                new DocumentReferenceInfo { Position = 1, Id = " ", DescriptionCount = 2 },
                Embedded(2, "A1", "application/pdf", "a.pdf"),
                Embedded(3, "a1 ", null, "A.PDF"),
                Embedded(4, "B", "application/zip", " "),
                Embedded(5, "C", "application/pdf", "c.pdf", size: 0),
                Embedded(6, "D", "application/pdf", "d.pdf", pdf: false),
            ],
        };

        var issues = AttachmentRules.Check(analysis);

        // Issues are expected in exactly this order, and only the two ATT- codes are warnings.
        Assert.Equal(
            ["BR-52", "UBL-SR-33", "UBL-DT-06", "BR-CL-24", "UBL-DT-07", "ATT-EMPTY", "ATT-PDF-SIGNATURE", "ADR-ID-UNIQUE", "BR-DE-22"],
            issues.Select(i => i.Code));
        Assert.Equal([IssueSeverity.Warning, IssueSeverity.Warning], issues.Where(i => i.Code.StartsWith("ATT-")).Select(i => i.Severity));
        // Each message carries its rule code in square brackets.
        Assert.Contains("[UBL-DT-06]", issues[2].Message);
    }
}
