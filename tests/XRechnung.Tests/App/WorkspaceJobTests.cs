/*
 * Drives the workspace view model end to end through TestApp: loading good and broken invoices,
 * adding PDFs, and creating outputs under the three-run trial limit, including what survives a
 * restart. Each creation first goes to the CreateInvoice step. It queues the dialog answer "trial"
 * before CreateAsync, and without that answer the licence dialog is cancelled. The Attachments
 * helper reads an output XML, finds both UBL and CII binary elements by local name and turns their
 * base64 into Latin-1 text. That lets the tests search for PDF operators such as the watermark's
 * "(TESTVERSION) Tj".
 */
using System.Text;
using System.Xml.Linq;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.ViewModels;
using XRechnung.Suite.Presentation;

namespace XRechnung.Tests.App;

public sealed class WorkspaceJobTests
{
    /// <summary>The decoded attachments of an output file.</summary>
    private static List<(string FileName, string Text)> Attachments(string path) =>
        XDocument.Load(path).Descendants()
            .Where(e => e.Name.LocalName is "EmbeddedDocumentBinaryObject" or "AttachmentBinaryObject")
            .Select(e => ((string)e.Attribute("filename")!, Encoding.Latin1.GetString(Convert.FromBase64String(e.Value))))
            .ToList();

    /// <summary>
    /// The UBL sample already carries one document reference and the CII sample none, which is the
    /// expected ExistingDocuments count.
    /// </summary>
    [Theory]
    [InlineData("ubl-invoice.xml", "RE-2026-001", 1)]
    [InlineData("cii-invoice.xml", "RE-2026-002", 0)]
    public async Task Loading_an_invoice_shows_its_checks_and_summary(string file, string number, int existing)
    {
        using var app = await new TestApp().StartAsync();

        await app.Workspace.LoadInvoiceAsync(app.Folder.CopyData(file));

        Assert.True(app.Workspace.IsInvoiceLoaded);
        Assert.DoesNotContain(app.Workspace.ImportChecks, c => c.Status is StatusKind.Error or StatusKind.Warning);
        Assert.Contains(app.Workspace.ImportChecks, c => c.Title.EndsWith("-Schema (XSD)") && c.Status == StatusKind.Success);
        Assert.Equal((number, "Muster Lieferant GmbH", "Stadt Musterhausen"), (app.Workspace.InvoiceSummary!.InvoiceNumber, app.Workspace.InvoiceSummary.Seller, app.Workspace.InvoiceSummary.Buyer));
        // The summary shows the date as day.month.year, although the UBL sample stores it in ISO
        // form.
        Assert.Equal("30.11.2026", app.Workspace.InvoiceSummary.IssueDate);
        Assert.Equal(existing, app.Workspace.ExistingDocuments.Count);
        Assert.True(app.Workspace.NextCommand.CanExecute(null));
    }

    [Fact]
    public async Task A_broken_file_fails_with_a_message()
    {
        using var app = await new TestApp().StartAsync();
        var broken = app.Folder.File("kaputt.xml");
        // The content is not XML at all, so the load should end in the failed state with a message
        // and not throw.
        File.WriteAllText(broken, "Dies ist kein XML.");

        await app.Workspace.LoadInvoiceAsync(broken);

        Assert.True(app.Workspace.IsInvoiceFailed);
        Assert.Contains("kein wohlgeformtes XML", app.Workspace.InvoiceError!.Message);
        Assert.Contains(app.Workspace.ImportChecks, c => c.Title == "Wohlgeformtes XML" && c.Status == StatusKind.Error);
        // The next step stays disabled while the invoice is in the failed state.
        Assert.False(app.Workspace.NextCommand.CanExecute(null));
    }

    [Fact]
    public async Task Added_pdfs_become_ready_and_duplicates_and_non_pdfs_are_rejected()
    {
        using var app = await new TestApp().StartAsync();
        var copy = app.Folder.File("kopie.pdf");
        // kopie.pdf is a byte-identical copy under another name, so it is rejected as same
        // content. notiz.pdf has a PDF name but text content.
        File.Copy(app.Folder.WritePdf("a.pdf"), copy);
        File.WriteAllText(app.Folder.File("notiz.pdf"), "kein PDF");

        await app.PrepareAsync("ubl-invoice.xml", "a.pdf", "b.pdf", "kopie.pdf", "notiz.pdf");
        // Adding a.pdf again by the same path adds no row and only raises a notification, so the
        // list stays at four.
        await app.Workspace.AddPdfsAsync([app.Folder.File("a.pdf")]);

        var items = app.Workspace.Attachments;
        Assert.Equal(4, items.Count);
        // Rows keep the order they were added in. Rejected rows stay in the list but are not ready
        // and are not counted.
        Assert.Equal([AttachmentStatus.Ready, AttachmentStatus.Ready, AttachmentStatus.Rejected, AttachmentStatus.Rejected], items.Select(i => i.Status));
        Assert.Equal(["a.pdf", "b.pdf"], items.Where(i => i.IsReady).Select(i => i.FileName));
        Assert.Contains("inhaltsgleich", items[2].RejectionReason);
        Assert.Contains("keine PDF-Datei", items[3].RejectionReason);
        Assert.Contains(app.Notifications, n => n.Contains("bereits in der Liste"));
        Assert.Equal(2, app.Workspace.ReadyAttachmentCount);
    }

    [Fact]
    public async Task A_fresh_data_folder_keeps_the_installation_id_and_the_trial_count_after_a_restart()
    {
        using var app = await new TestApp().StartAsync();
        // The ID is read before any creation, so equality after the restart shows it was stored
        // and not created again.
        var id = app.Services.License.InstallationId.Id;
        await app.PrepareAsync("ubl-invoice.xml", "a.pdf");
        app.Workspace.GoToStep(WorkspaceStep.CreateInvoice);
        // This picks the trial option in the licence dialog that CreateAsync raises.
        app.Dialogs.Answers.Enqueue("trial");
        await app.Workspace.CreateAsync();
        Assert.True(app.Workspace.Result!.IsSuccess);

        // The restarted app shares the folder and is not disposed itself; the using of the first
        // app removes the folder.
        var restarted = await new TestApp(app.Folder).StartAsync();

        Assert.Equal(id, restarted.Services.License.InstallationId.Id);
        // One of the three trial runs is used up, which leaves "noch 2 von 3".
        Assert.Equal("Testversion – noch 2 von 3 Erstellungen", restarted.Main.License.TrialTitle);
    }

    [Fact]
    public async Task Without_licence_three_trial_creations_are_watermarked_recorded_and_then_blocked()
    {
        using var app = await new TestApp().StartAsync();
        Assert.Contains(app.Notifications, n => n.Contains("Testversion"));

        for (var run = 1; run <= 3; run++)
        {
            // The workspace is reset each run, so the invoice and PDFs of the previous run do not
            // carry over.
            app.Workspace.NewInvoiceCommand.Execute(null);
            await app.PrepareAsync("ubl-invoice.xml", "a.pdf", "b.pdf");
            app.Workspace.GoToStep(WorkspaceStep.CreateInvoice);
            // A distinct name per run keeps outputs apart; the output of run 1 is inspected
            // afterwards.
            app.Workspace.OutputFileName = $"neu-{run}.xml";
            app.Dialogs.Answers.Enqueue("trial");

            await app.Workspace.CreateAsync();

            var result = app.Workspace.Result!;
            Assert.True(result.IsSuccess, result.Message + result.ErrorDetails);
            Assert.True(result.IsTrial);
            Assert.Equal(run, app.Services.Trial.Used);
        }

        var output = app.Folder.File("neu-1.xml");
        Assert.All(Attachments(output), a => Assert.Contains("(TESTVERSION) Tj", a.Text));
        Assert.Equal(["a.pdf", "b.pdf"], Attachments(output).Select(a => a.FileName));
        // The watermark goes only into the embedded copies; the source a.pdf stays byte-equal to a
        // freshly generated one.
        Assert.Equal(TestFiles.Pdf(label: "a.pdf"), File.ReadAllBytes(app.Folder.File("a.pdf")));
        app.Main.Navigate(AppPage.History);
        Assert.Equal(3, app.Main.History.Entries.Count);
        Assert.All(app.Main.History.Entries, e => Assert.True(e.Entry.TrialVersion && e.Entry.Result == HistoryResult.Success));

        app.Workspace.NewInvoiceCommand.Execute(null);
        await app.PrepareAsync("ubl-invoice.xml", "a.pdf");
        app.Workspace.GoToStep(WorkspaceStep.CreateInvoice);
        // The list is cleared so Single sees only the dialog raised by the fourth attempt.
        app.Dialogs.Requests.Clear();
        // No answer is queued, so the dialog is answered with its cancel button.
        await app.Workspace.CreateAsync();

        Assert.Equal("Lizenz erforderlich", Assert.Single(app.Dialogs.Requests).Title);
        Assert.Null(app.Workspace.Result);
        // The default output name must not have been written, because the blocked attempt creates
        // nothing.
        Assert.False(File.Exists(app.Folder.File("ubl-invoice_mit_Anlagen.xml")));
        Assert.True(app.Workspace.IsBlockedWithoutLicense);
    }
}
