/*
 * Runs InvoiceProcessor end to end on copies of the invoice fixtures in a temporary folder. Each
 * test builds a ProcessingRequest from an analyzed and schema-validated invoice and planned PDF
 * attachments, then calls ProcessAsync. It then checks the outcome status, the error code and
 * which files remain on disk. Plan fingerprints an attachment when it is called. EmbeddedFiles
 * hashes each attachment decoded from the output, so byte-exact embedding is compared against
 * those fingerprints.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using XRechnung.Core.AttachmentHandling;
using XRechnung.Core.Processing;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;

namespace XRechnung.Tests.Core;

public sealed class InvoiceProcessorTests
{
    /// <summary>
    /// Length, SHA-256 hex and last write time are read when Plan runs, not when processing runs.
    /// Calling Plan(file, "") again only to read Source.Sha256 gives the same hash as long as the
    /// file has not changed.
    /// </summary>
    internal static PlannedAttachment Plan(string path, string id, string? description = null) =>
        new(new AttachmentSource(path, new FileInfo(path).Length, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), File.GetLastWriteTimeUtc(path)),
            id, Path.GetFileName(path), description);

    /// <summary>
    /// The invoice is analyzed and validated when Request is called, so the request holds that
    /// snapshot. Tests that edit the invoice after building the request depend on this order.
    /// </summary>
    private static ProcessingRequest Request(string invoice, string output, params PlannedAttachment[] attachments) => new()
    {
        Invoice = new InvoiceAnalyzer().Analyze(invoice),
        InputSchema = new InvoiceSchemaValidator().Validate(invoice),
        Attachments = attachments,
        OutputPath = output,
    };

    /// <summary>Reads back every embedded binary object of the output as (filename, SHA-256 of the decoded bytes).</summary>
    internal static List<(string FileName, string Sha256)> EmbeddedFiles(string path) =>
        XDocument.Load(path).Descendants()
            .Where(e => e.Name.LocalName is "EmbeddedDocumentBinaryObject" or "AttachmentBinaryObject")
            .Select(e => ((string)e.Attribute("filename")!, Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(e.Value)))))
            .ToList();

    /// <summary>
    /// The expected DocumentReferences count comes from re-analysing the output and differs per
    /// fixture format.
    /// </summary>
    [Theory]
    [InlineData("ubl-invoice.xml", 3)]
    [InlineData("cii-invoice.xml", 2)]
    public async Task Two_pdfs_are_embedded_byte_exact_and_the_sources_stay_unchanged(string invoiceName, int references)
    {
        using var folder = new TestFolder();
        var invoice = folder.CopyData(invoiceName);
        var first = folder.WritePdf("lieferschein.pdf");
        var second = folder.WritePdf("stundenzettel.pdf", pages: 2);
        var invoiceBytes = File.ReadAllBytes(invoice);
        var output = folder.File("neu.xml");

        var outcome = await new InvoiceProcessor().ProcessAsync(Request(invoice, output, Plan(first, "PDF-1", "Lieferschein"), Plan(second, "PDF-2")));

        Assert.Equal(ProcessingStatus.Success, outcome.Status);
        Assert.True(outcome.IsSuccess);
        Assert.True(outcome.ReadBackVerified);
        Assert.Equal(2, outcome.NewAttachmentCount);
        var reread = new InvoiceAnalyzer().Analyze(output);
        Assert.True(reread.CanEmbed);
        Assert.Equal(references, reread.DocumentReferences.Count);
        Assert.Equal(2, reread.EmbeddedAttachmentCount);
        // The expected list follows the order in which the attachments were planned. Each hash is
        // taken from the decoded bytes, so any re-encoding or truncation of the PDFs fails here.
        Assert.Equal(
            [("lieferschein.pdf", Plan(first, "").Source.Sha256), ("stundenzettel.pdf", Plan(second, "").Source.Sha256)],
            EmbeddedFiles(output));
        Assert.True(new InvoiceSchemaValidator().Validate(output).IsValid);
        // The source invoice must stay byte-identical after processing.
        Assert.Equal(invoiceBytes, File.ReadAllBytes(invoice));
        // The reported OutputSha256 must describe the file actually on disk.
        Assert.Equal(outcome.OutputSha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(output))));
        // Four files remain: the invoice copy, two PDFs and the output. Any leftover temporary or
        // backup file would raise the count.
        Assert.Equal(4, Directory.GetFiles(folder.Path).Length);
    }

    [Fact]
    public async Task Preflight_refuses_source_as_output_existing_output_changed_invoice_and_too_large_output()
    {
        using var folder = new TestFolder();
        var invoice = folder.CopyData("ubl-invoice.xml");
        var pdf = Plan(folder.WritePdf("a.pdf"), "PDF-1");
        var existing = folder.File("vorhanden.xml");
        File.WriteAllText(existing, "alt");
        var processor = new InvoiceProcessor();

        var onSource = await processor.ProcessAsync(Request(invoice, invoice, pdf));
        var exists = await processor.ProcessAsync(Request(invoice, existing, pdf));
        // The tiny MaxOutputBytes is set with a record with-expression, so only the size limit
        // differs from a normal request.
        var tooLarge = await processor.ProcessAsync(Request(invoice, folder.File("neu.xml"), pdf) with { MaxOutputBytes = 2000 });
        // This request is built before the newline is appended, so its invoice snapshot no longer
        // matches the file. The three calls above still see the unchanged invoice.
        var changedRequest = Request(invoice, folder.File("neu.xml"), pdf);
        File.AppendAllText(invoice, "\n");
        var changed = await processor.ProcessAsync(changedRequest);

        Assert.Equal("PRE-OUTPUT-IS-SOURCE", onSource.Error!.ErrorCode);
        Assert.Equal("PRE-OUTPUT-EXISTS", exists.Error!.ErrorCode);
        // A refused run leaves an existing output untouched.
        Assert.Equal("alt", File.ReadAllText(existing));
        Assert.Equal("PRE-TOO-LARGE", tooLarge.Error!.ErrorCode);
        Assert.Equal("PRE-INVOICE-CHANGED", changed.Error!.ErrorCode);
        Assert.All(new[] { onSource, exists, tooLarge, changed }, o => Assert.Equal(ProcessingStatus.Failed, o.Status));
        // Three of the four requests targeted neu.xml, yet none of them created it.
        Assert.False(File.Exists(folder.File("neu.xml")));
    }

    [Fact]
    public async Task Confirmed_overwrite_replaces_the_existing_output()
    {
        using var folder = new TestFolder();
        var invoice = folder.CopyData("cii-invoice.xml");
        var existing = folder.File("vorhanden.xml");
        File.WriteAllText(existing, "alt");

        // OverwriteConfirmed lets an existing target be written that would otherwise be refused
        // with PRE-OUTPUT-EXISTS.
        var outcome = await new InvoiceProcessor().ProcessAsync(Request(invoice, existing, Plan(folder.WritePdf("a.pdf"), "PDF-1")) with { OverwriteConfirmed = true });

        Assert.True(outcome.IsSuccess);
        // One embedded file shows that the output was fully replaced, not appended to the old
        // "alt" text.
        Assert.Single(EmbeddedFiles(existing));
    }

    [Fact]
    public async Task Content_change_of_the_same_length_is_caught_while_embedding()
    {
        using var folder = new TestFolder();
        var invoice = folder.CopyData("ubl-invoice.xml");
        var request = Request(invoice, folder.File("neu.xml"), Plan(folder.WritePdf("a.pdf"), "PDF-1"));
        // Both invoice numbers have 11 characters, so the file keeps its size. The change is
        // expected to surface during embedding as EMBED-SOURCE-CHANGED, not as a PRE- code.
        File.WriteAllText(invoice, File.ReadAllText(invoice).Replace("RE-2026-001", "RE-2026-999"));

        var outcome = await new InvoiceProcessor().ProcessAsync(request);

        Assert.Equal("EMBED-SOURCE-CHANGED", outcome.Error!.ErrorCode);
        // Only the invoice and the PDF remain, so no partial output is left.
        Assert.Equal(2, Directory.GetFiles(folder.Path).Length);
    }

    [Fact]
    public async Task Cancellation_leaves_no_file_behind()
    {
        using var folder = new TestFolder();
        var invoice = folder.CopyData("ubl-invoice.xml");
        var request = Request(invoice, folder.File("neu.xml"), Plan(folder.WritePdf("a.pdf"), "PDF-1"));
        using var cancellation = new CancellationTokenSource();
        // Progress<T> would post callbacks to a synchronization context or the thread pool, so the
        // cancellation could arrive too late. This reporter runs the callback inline at the moment
        // the phase is reported.
        var progress = new SynchronousProgress(p =>
        {
            if (p.Phase == ProcessingPhase.VerifyingIntegrity) cancellation.Cancel();
        });

        var outcome = await new InvoiceProcessor().ProcessAsync(request, progress, cancellation.Token);

        Assert.Equal(ProcessingStatus.Cancelled, outcome.Status);
        Assert.False(outcome.IsSuccess);
        // Order() makes the comparison independent of the order in which the directory is listed.
        Assert.Equal(["a.pdf", "ubl-invoice.xml"], Directory.GetFiles(folder.Path).Select(Path.GetFileName).Order());
    }

    private sealed class SynchronousProgress(Action<ProcessingProgress> report) : IProgress<ProcessingProgress>
    {
        public void Report(ProcessingProgress value) => report(value);
    }
}
