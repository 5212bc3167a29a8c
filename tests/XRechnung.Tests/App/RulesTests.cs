using XRechnung.Core.Processing;
using XRechnung.Core.Validation;
using XRechnung.Core.XmlProcessing;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.PdfEmbedder.ViewModels;
using XRechnung.Suite.Logging;
using XRechnung.Tests.Core;

namespace XRechnung.Tests.App;

public sealed class RulesTests
{
    private sealed class RecordingRecycleBin(params RecycleOutcome[] outcomes) : IRecycleBin
    {
        private int _next;
        public List<string> Paths { get; } = [];

        public RecycleResult MoveToRecycleBin(string path)
        {
            Paths.Add(path);
            var outcome = outcomes[_next++];
            return new RecycleResult(outcome, outcome == RecycleOutcome.NotRecycled ? "gesperrt" : null);
        }
    }

    [Fact]
    public async Task Deletion_is_allowed_only_when_every_safety_condition_holds()
    {
        using var folder = new TestFolder();
        var invoice = folder.CopyData("ubl-invoice.xml");
        var pdf = folder.WritePdf("a.pdf");
        var outcome = await new InvoiceProcessor().ProcessAsync(new ProcessingRequest
        {
            Invoice = new InvoiceAnalyzer().Analyze(invoice), InputSchema = new InvoiceSchemaValidator().Validate(invoice),
            Attachments = [InvoiceProcessorTests.Plan(pdf, "Anlage-2")], OutputPath = folder.File("neu.xml"),
        });
        var enabled = new AppSettings { DeleteSourcesAfterSuccess = true };
        string[] trail = [invoice, pdf];
        var brokenAttachment = outcome.Integrity! with { NewAttachments = [outcome.Integrity.NewAttachments[0] with { ContentMatches = false }] };

        Assert.True(SourceDeletionService.Evaluate(outcome, enabled, trail).Allowed);
        (ProcessingOutcome Outcome, AppSettings Settings, string[] Trail, string Condition)[] cases =
        [
            (outcome, new AppSettings(), trail, "nicht aktiviert"),
            (outcome with { Status = ProcessingStatus.Failed }, enabled, trail, "nicht erfolgreich geschrieben"),
            (outcome with { OutputPath = folder.File("fehlt.xml") }, enabled, trail, "nicht erfolgreich geschrieben"),
            (outcome with { ReadBackVerified = false }, enabled, trail, "vollständig gelesen"),
            (outcome with { Integrity = brokenAttachment }, enabled, trail, "byte-genau"),
            (outcome with { Report = new ValidationReport([new ValidationCheck("schema", "Schema", CheckStatus.Warning, "")]) }, enabled, trail, "Validierungsprüfungen"),
            (outcome, enabled, [invoice, outcome.OutputPath], "identisch"),
        ];
        foreach (var (candidate, settings, paths, condition) in cases)
        {
            var decision = SourceDeletionService.Evaluate(candidate, settings, paths);
            Assert.False(decision.Allowed, condition);
            Assert.Contains(condition, Assert.Single(decision.UnmetConditions));
        }
    }

    [Fact]
    public void Sources_go_to_the_recycle_bin_and_the_report_sums_up_each_file()
    {
        var bin = new RecordingRecycleBin(RecycleOutcome.Recycled, RecycleOutcome.NotFound, RecycleOutcome.NotRecycled);

        var mixed = new SourceDeletionService(bin).DeleteSources(["r.xml", "a.pdf", "b.pdf"]);

        Assert.Equal(["r.xml", "a.pdf", "b.pdf"], bin.Paths);
        Assert.Equal(DeletionStatus.PartiallyDeleted, mixed.Status);
        Assert.Equal(("b.pdf", RecycleOutcome.NotRecycled, "gesperrt"), (mixed.Files[2].Path, mixed.Files[2].Outcome, mixed.Files[2].Message));
        Assert.Equal("1 von 3 Quelldateien in den Papierkorb verschoben. 1 nicht mehr vorhanden. 1 nicht gelöscht.", mixed.Summary);
        Assert.Equal(DeletionStatus.Deleted, new SourceDeletionService(new RecordingRecycleBin(RecycleOutcome.Recycled, RecycleOutcome.NotFound)).DeleteSources(["x", "y"]).Status);
        Assert.Equal(DeletionStatus.Failed, new SourceDeletionService(new RecordingRecycleBin(RecycleOutcome.Failed)).DeleteSources(["x"]).Status);
    }

    [Fact]
    public void Without_a_usable_recycle_bin_a_file_is_never_deleted_for_good()
    {
        using var folder = new TestFolder();
        var file = folder.WritePdf("a.pdf");
        var bin = new DesktopRecycleBin();

        var result = bin.MoveToRecycleBin(file);

        if (OperatingSystem.IsWindows())
        {
            Assert.Equal(RecycleOutcome.Recycled, result.Outcome);
        }
        else
        {
            Assert.Equal(RecycleOutcome.NotRecycled, result.Outcome);
            Assert.True(File.Exists(file));
        }

        Assert.Equal(RecycleOutcome.NotFound, bin.MoveToRecycleBin(folder.File("fehlt.pdf")).Outcome);
    }

    [Fact]
    public void History_store_skips_corrupt_lines_and_retention_drops_old_entries_and_corrupt_lines()
    {
        using var folder = new TestFolder();
        var store = new HistoryStore(folder.File("verlauf.jsonl"), new FileAppLogger(folder.File("log.txt")));
        var now = DateTimeOffset.Now;
        store.Append(new HistoryEntry { InvoiceNumber = "ALT", Timestamp = now.AddDays(-31) });
        File.AppendAllText(store.FilePath, "{kaputt\nnull\n\n");
        store.Append(new HistoryEntry { InvoiceNumber = "NEU", Timestamp = now.AddDays(-29) });

        Assert.Equal(["ALT", "NEU"], store.ReadAll().Select(e => e.InvoiceNumber));
        Assert.Equal(2, store.LastSkippedLines);
        Assert.Equal(0, store.Prune(0, now));

        Assert.Equal(1, store.Prune(30, now));

        Assert.Equal(["NEU"], store.ReadAll().Select(e => e.InvoiceNumber));
        Assert.Equal(0, store.LastSkippedLines);
        Assert.Single(File.ReadAllLines(store.FilePath));
    }

    [Fact]
    public void Trial_counter_is_bound_to_the_installation_and_a_tampered_value_counts_as_used_up()
    {
        using var folder = new TestFolder();
        const string id = "XRPE-0123-4567-89AB-0000";
        var local = new FileTrialUsageStore(folder.File("a/trial.json"));
        var roaming = new FileTrialUsageStore(folder.File("b/trial.json"));
        var trial = new TrialService([local, roaming], () => id, new FileAppLogger(folder.File("log.txt")));
        var valid = TrialUsageCodec.Encode(0, id);

        Assert.Equal(1, TrialUsageCodec.Decode(TrialUsageCodec.Encode(1, id), id));
        Assert.Equal(int.MaxValue, TrialUsageCodec.Decode(TrialUsageCodec.Encode(1, id), "XRPE-0000-0000-0000-0000"));
        Assert.Equal(int.MaxValue, TrialUsageCodec.Decode(valid[..^1] + (valid[^1] == '0' ? '1' : '0'), id));
        Assert.Equal((0, 3), (trial.Used, trial.Remaining));

        trial.RecordCreation();
        File.Delete(folder.File("a/trial.json"));
        Assert.Equal(1, trial.Used);

        File.WriteAllText(folder.File("b/trial.json"), "{\"usage\":\"1:FFFFFFFFFFFFFFFF\"}");
        Assert.Equal((3, false, "aufgebraucht"), (trial.Used, trial.IsAvailable, trial.RemainingText));
    }

    [Theory]
    [InlineData(ExistingFileBehavior.CreateUniqueName, null, "neu (2).xml")]
    [InlineData(ExistingFileBehavior.Ask, "rename", "neu (2).xml")]
    [InlineData(ExistingFileBehavior.Ask, "replace", "neu.xml")]
    [InlineData(ExistingFileBehavior.Ask, "cancel", null)]
    public async Task An_existing_output_gets_a_unique_name_or_is_replaced_only_when_chosen(ExistingFileBehavior behavior, string? answer, string? written)
    {
        using var app = await new TestApp().StartAsync();
        app.Main.Settings.ExistingOutputFile = behavior;
        await app.PrepareAsync("ubl-invoice.xml", "a.pdf");
        app.Workspace.GoToStep(WorkspaceStep.CreateInvoice);
        app.Workspace.OutputFileName = "neu.xml";
        File.WriteAllText(app.Folder.File("neu.xml"), "alt");
        app.Dialogs.Answers.Enqueue("trial");
        if (answer is not null) app.Dialogs.Answers.Enqueue(answer);

        await app.Workspace.CreateAsync();

        Assert.Equal(answer is null ? 1 : 2, app.Dialogs.Requests.Count);
        if (written is null)
        {
            Assert.Null(app.Workspace.Result);
            Assert.Equal("alt", File.ReadAllText(app.Folder.File("neu.xml")));
            return;
        }

        Assert.True(app.Workspace.Result!.IsSuccess);
        Assert.Equal(app.Folder.File(written), app.Workspace.Result.OutputPath);
        Assert.Single(InvoiceProcessorTests.EmbeddedFiles(app.Folder.File(written)));
        if (written != "neu.xml") Assert.Equal("alt", File.ReadAllText(app.Folder.File("neu.xml")));
    }

    [Fact]
    public async Task Steps_open_only_in_order_and_lock_while_a_result_is_shown()
    {
        using var app = await new TestApp().StartAsync();
        var workspace = app.Workspace;

        workspace.GoToStep(WorkspaceStep.AddAttachments);
        Assert.Equal(WorkspaceStep.SelectInvoice, workspace.CurrentStep);
        Assert.False(workspace.Steps[1].IsEnabled);

        await app.PrepareAsync("ubl-invoice.xml");
        var backEnabled = false;
        workspace.BackCommand.CanExecuteChanged += (_, _) => backEnabled = workspace.BackCommand.CanExecute(null);
        workspace.NextCommand.Execute(null);
        Assert.Equal(WorkspaceStep.AddAttachments, workspace.CurrentStep);
        Assert.True(backEnabled);
        Assert.False(workspace.NextCommand.CanExecute(null));
        workspace.GoToStepCommand.Execute("3");
        Assert.Equal(WorkspaceStep.AddAttachments, workspace.CurrentStep);

        await workspace.AddPdfsAsync([app.Folder.WritePdf("a.pdf")]);
        workspace.GoToStepCommand.Execute("3");
        Assert.Equal(WorkspaceStep.CreateInvoice, workspace.CurrentStep);
        Assert.Equal([StepState.Completed, StepState.Completed, StepState.Current], workspace.Steps.Select(s => s.State));

        app.Dialogs.Answers.Enqueue("trial");
        await workspace.CreateAsync();
        Assert.True(workspace.Result!.IsSuccess);
        Assert.False(workspace.BackCommand.CanExecute(null));
        workspace.GoToStep(WorkspaceStep.SelectInvoice);
        Assert.Equal(WorkspaceStep.CreateInvoice, workspace.CurrentStep);
        Assert.Equal(StepState.Completed, workspace.Steps[2].State);
    }
}
