/*
 * Covers the core path for attachments: AttachmentPlanner gives drafts document IDs and names
 * against an analysed invoice, and InvoiceProcessor writes them into a new file.
 * AttachmentFileNames derives and deduplicates names, PdfInspector accepts or rejects a PDF under
 * a byte limit, and PdfWatermarker writes a stamped copy. The watermarker is given a SHA-256 taken
 * earlier and refuses a source whose bytes no longer match it. The local Sha256 helper yields
 * uppercase hex without separators, the form the tests compare against the hashes these classes
 * report.
 */
using System.Security.Cryptography;
using System.Text;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Common;
using XRechnung.Core.Pdf;
using XRechnung.Core.Processing;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Tests.Core;

public sealed class AttachmentPdfTests
{
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    [Fact]
    public async Task Plans_get_ids_unique_against_the_invoice_and_embed()
    {
        using var folder = new TestFolder();
        var invoicePath = folder.CopyData("ubl-invoice.xml");
        var invoice = new InvoiceAnalyzer().Analyze(invoicePath);
        var first = InvoiceProcessorTests.Plan(folder.WritePdf("a.pdf"), "").Source;
        var second = InvoiceProcessorTests.Plan(folder.WritePdf("b.pdf", pages: 2), "").Source;

        var planned = AttachmentPlanner.Plan(invoice, [new AttachmentDraft(first, "a.pdf", "Lieferschein"), new AttachmentDraft(second, "b.pdf", "  ")]);

        // The UBL sample already holds Anlage-1, so the new IDs continue at Anlage-2 and Anlage-3.
        Assert.Equal(["Anlage-2", "Anlage-3"], planned.Select(p => p.DocumentId));
        Assert.Equal(("a.pdf", "Lieferschein"), (planned[0].FileName, planned[0].Description));
        // A description of only spaces is stored as null.
        Assert.Null(planned[1].Description);
        var outcome = await new InvoiceProcessor().ProcessAsync(new ProcessingRequest
        {
            Invoice = invoice, Attachments = planned, OutputPath = folder.File("neu.xml"),
            InputSchema = new XRechnung.Core.Validation.InvoiceSchemaValidator().Validate(invoicePath),
        });
        Assert.Equal(ProcessingStatus.Success, outcome.Status);
    }

    [Fact]
    public async Task Planning_refuses_no_drafts_and_a_file_name_the_invoice_already_embeds()
    {
        using var folder = new TestFolder();
        var invoicePath = folder.CopyData("cii-invoice.xml");
        var invoice = new InvoiceAnalyzer().Analyze(invoicePath);
        var source = InvoiceProcessorTests.Plan(folder.WritePdf("a.pdf"), "").Source;
        // This first writes an output that embeds a.pdf and analyses it, so the clash check runs
        // against an invoice that already embeds that name.
        await new InvoiceProcessor().ProcessAsync(new ProcessingRequest
        {
            Invoice = invoice, Attachments = AttachmentPlanner.Plan(invoice, [new AttachmentDraft(source, "a.pdf", null)]), OutputPath = folder.File("neu.xml"),
        });
        var withAttachment = new InvoiceAnalyzer().Analyze(folder.File("neu.xml"));

        // An empty draft list is refused with the error code PLAN-NO-ATTACHMENTS.
        Assert.Equal("PLAN-NO-ATTACHMENTS", Assert.Throws<XRechnungException>(() => AttachmentPlanner.Plan(invoice, [])).ErrorCode);
        // "A.pdf" differs from the embedded "a.pdf" only in case and still clashes, so the planner
        // compares names without regard to case.
        var clash = Assert.Throws<XRechnungException>(() => AttachmentPlanner.Plan(withAttachment, [new AttachmentDraft(source, "A.pdf", null)]));
        Assert.Contains("A.pdf", clash.UserMessage);
    }

    [Fact]
    public void Embedding_names_come_from_the_source_are_made_unique_and_validated()
    {
        var taken = new HashSet<string>(["scan.pdf", "Scan (2).PDF"], StringComparer.OrdinalIgnoreCase);

        // The name is scan.pdf, and "Scan (2).PDF" is taken under the case-insensitive set, so the
        // counter moves on to "scan (3).pdf".
        Assert.Equal("scan (3).pdf", AttachmentFileNames.MakeUnique(AttachmentFileNames.FromSourcePath("/daten/scan.pdf"), taken));
        Assert.Equal("neu.pdf", AttachmentFileNames.MakeUnique("neu.pdf", taken));
        // A source without an extension gets ".pdf" appended.
        Assert.Equal("vertrag.pdf", AttachmentFileNames.FromSourcePath("/daten/vertrag"));
        Assert.Null(AttachmentFileNames.Validate("vertrag.pdf"));
        // Validate returns null for a usable name and a message otherwise; a colon is not allowed.
        Assert.NotNull(AttachmentFileNames.Validate("ver:trag.pdf"));
    }

    [Fact]
    public async Task Inspection_accepts_a_readable_pdf_with_its_length_and_hash()
    {
        using var folder = new TestFolder();
        var path = folder.WritePdf("a.pdf", pages: 3);

        // The limit is given in bytes, here 1 MiB.
        var result = await PdfInspector.InspectAsync(path, 1024 * 1024);

        Assert.True(result.IsAccepted, result.RejectionReason);
        // Length, hash and write time must match the file on disk, so later steps can tell whether
        // the file changed after the check.
        Assert.Equal((new FileInfo(path).Length, Sha256(path), File.GetLastWriteTimeUtc(path)), (result.Length, result.Sha256, result.LastWriteTimeUtc));
    }

    [Fact]
    public async Task Inspection_rejects_non_pdf_too_large_encrypted_and_missing_files()
    {
        using var folder = new TestFolder();
        var text = folder.File("text.pdf");
        File.WriteAllText(text, "Nur Text");
        var pdf = folder.WritePdf("a.pdf");
        var encrypted = folder.WritePdf("geheim.pdf", trailerExtra: "/Encrypt 99 0 R ");

        // These run concurrently and come back in argument order. Each case trips one reason: text
        // without a PDF header, a 100-byte limit below the size of a generated PDF, /Encrypt in
        // the trailer, and a path that does not exist.
        var results = await Task.WhenAll(
            PdfInspector.InspectAsync(text, 1024 * 1024),
            PdfInspector.InspectAsync(pdf, 100),
            PdfInspector.InspectAsync(encrypted, 1024 * 1024),
            PdfInspector.InspectAsync(folder.File("fehlt.pdf"), 1024 * 1024));

        Assert.All(results, r => Assert.False(r.IsAccepted));
        Assert.Contains("PDF-Kennung", results[0].RejectionReason);
        Assert.Contains("höchstens", results[1].RejectionReason);
        Assert.Contains("verschlüsselt", results[2].RejectionReason);
        Assert.Contains("nicht gefunden", results[3].RejectionReason);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Watermark_stamps_every_page_as_an_incremental_update(bool brokenXref)
    {
        using var folder = new TestFolder();
        // With brokenXref the source has a damaged cross-reference table, yet the output must
        // still open without reconstruction.
        var source = folder.WritePdf("a.pdf", pages: 2, brokenXref: brokenXref);
        var original = File.ReadAllBytes(source);
        var target = folder.File("wz.pdf");

        var result = PdfWatermarker.Apply(source, target, Sha256(source));

        var output = File.ReadAllBytes(target);
        Assert.Equal((2, output.Length, Sha256(target)), (result.PageCount, result.Length, result.Sha256));
        // The source bytes form an exact prefix of the output, so the stamp is only appended, and
        // the source file itself stays unchanged.
        Assert.Equal(original, output[..original.Length]);
        Assert.Equal(original, File.ReadAllBytes(source));
        var file = PdfFile.Open(output);
        Assert.False(file.Reconstructed);
        var pages = file.GetPages();
        Assert.Equal(2, pages.Count);
        for (var i = 0; i < pages.Count; i++)
        {
            // Contents is expected to be an array after stamping. Joining its decoded streams
            // yields both the page's own text and the stamp.
            var contents = (PdfArray)pages[i].Dictionary.Get("Contents")!;
            var text = string.Concat(contents.Items.Select(c => Encoding.ASCII.GetString(file.Decode((PdfStream)file.Resolve(c)!))));
            Assert.Contains($"(a.pdf Seite {i + 1}) Tj", text);
            Assert.Contains("(TESTVERSION) Tj", text);
            Assert.NotNull(file.ResolveDictionary(pages[i].Resources.Get("Font"))!.Get("XRPEWatermark"));
        }
    }

    [Fact]
    public void Watermark_refuses_a_source_changed_since_its_check()
    {
        using var folder = new TestFolder();
        var source = folder.WritePdf("a.pdf");
        var hash = Sha256(source);
        // One appended byte changes the hash, so the stored hash no longer matches the file.
        File.AppendAllText(source, "%");

        var error = Assert.Throws<PdfWatermarkException>(() => PdfWatermarker.Apply(source, folder.File("wz.pdf"), hash));

        Assert.Equal("PDF-WATERMARK", error.ErrorCode);
        // The refused run leaves no target file behind.
        Assert.False(File.Exists(folder.File("wz.pdf")));
    }
}
