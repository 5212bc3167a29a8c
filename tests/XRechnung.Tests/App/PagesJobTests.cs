using XRechnung.Licensing.InstallationIdentity;
using XRechnung.Licensing.LicenseVerification;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.PdfEmbedder.ViewModels;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Persistence;
using XRechnung.Suite.Platform;

namespace XRechnung.Tests.App;

public sealed class PagesJobTests
{
    private static HistoryEntry Entry(string number, HistoryResult result, DateTimeOffset timestamp) => new()
    {
        Timestamp = timestamp, SourceFileName = number + ".xml", InvoiceNumber = number, Result = result, User = "tester",
    };

    [Fact]
    public async Task History_lists_filters_searches_exports_and_clears()
    {
        using var app = new TestApp();
        var store = new HistoryStore(app.Paths.HistoryFile, new FileAppLogger(app.Paths.LogFile));
        store.Append(Entry("ALT-1", HistoryResult.Failed, DateTimeOffset.Now.AddDays(-40)));
        store.Append(Entry("ALT-2", HistoryResult.Success, DateTimeOffset.Now.AddDays(-40)));
        await app.StartAsync();
        await app.PrepareAsync("cii-invoice.xml", "a.pdf");
        app.Workspace.GoToStep(WorkspaceStep.CreateInvoice);
        app.Dialogs.Answers.Enqueue("trial");
        await app.Workspace.CreateAsync();
        var history = app.Main.History;

        app.Main.NavigateCommand.Execute("History");

        Assert.True(app.Main.IsHistoryPage);
        Assert.Equal(["RE-2026-002", "ALT-2", "ALT-1"], history.Entries.Select(e => e.InvoiceNumber));
        history.StatusFilter = HistoryStatusFilter.Failed;
        Assert.Equal(["ALT-1"], history.Entries.Select(e => e.InvoiceNumber));
        history.StatusFilter = HistoryStatusFilter.All;
        history.PeriodFilter = HistoryPeriodFilter.Last30Days;
        Assert.Equal(["RE-2026-002"], history.Entries.Select(e => e.InvoiceNumber));
        Assert.Equal("1 von 3 Einträgen", history.CountText);
        history.PeriodFilter = HistoryPeriodFilter.All;
        history.SearchText = "alt-2";
        Assert.Equal(["ALT-2"], history.Entries.Select(e => e.InvoiceNumber));

        app.FilePicker.SaveTarget = app.Folder.File("verlauf.csv");
        history.ExportAllCommand.Execute(null);
        var csv = File.ReadAllLines(app.FilePicker.SaveTarget);
        Assert.Equal(4, csv.Length);
        Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(app.FilePicker.SaveTarget)[..3]);
        Assert.StartsWith("\"Datum\";\"Uhrzeit\"", csv[0]);
        Assert.Contains(csv, line => line.Contains("\"RE-2026-002\"") && line.Contains("Ja (Wasserzeichen)"));

        app.Dialogs.Answers.Enqueue("confirm");
        history.ClearCommand.Execute(null);
        Assert.True(history.IsEmpty);
        Assert.False(File.Exists(app.Paths.HistoryFile));
    }

    [Fact]
    public async Task Licence_page_shows_no_vendor_key_refuses_imports_and_copies_the_installation_id()
    {
        using var app = await new TestApp().StartAsync();
        var licence = app.Main.License;
        var file = app.Folder.File("kunde.xrpelic");
        File.WriteAllText(file, "{\"format\":\"xrpelic/1\"}");

        app.Main.Navigate(AppPage.License);

        Assert.Equal(("Kein Herstellerschlüssel", LicenseStatus.Invalid, false), (licence.Title, licence.Status, licence.State.AllowsProcessing));
        Assert.False(licence.IsProductKeyAvailable);
        Assert.False(licence.ImportCommand.CanExecute(null));
        Assert.True(licence.IsTrialAvailable);

        licence.ImportFromPathCommand.Execute(new[] { file });
        var dialog = Assert.Single(app.Dialogs.Requests);
        Assert.Equal(("Kein Herstellerschlüssel", DialogKind.Warning), (dialog.Title, dialog.Kind));
        Assert.False(File.Exists(app.Paths.LicenseFile));

        licence.CopyInstallationIdCommand.Execute(null);
        Assert.Equal(licence.InstallationId, app.Clipboard.Text);
        Assert.True(InstallationIdFormat.TryNormalize(app.Clipboard.Text, out _, out _));
        Assert.Equal(licence.InstallationId, app.Services.License.InstallationId.Id);
    }

    [Fact]
    public async Task Settings_are_saved_at_once_and_read_back()
    {
        using var app = await new TestApp().StartAsync();
        var settings = app.Main.Settings;

        settings.MaxOutputSizeMb = 5;
        settings.ExistingOutputFile = ExistingFileBehavior.CreateUniqueName;
        app.Main.ToggleThemeCommand.Execute(null);

        Assert.Equal(AppTheme.Dark, app.Theme.Current);
        Assert.True(app.Main.IsDarkTheme);
        var reread = new SettingsService(app.Paths.SettingsFile, new FileAppLogger(app.Paths.LogFile));
        Assert.Equal(StoreLoadState.Loaded, reread.LoadState);
        Assert.Equal((5, ExistingFileBehavior.CreateUniqueName, AppTheme.Dark),
            (reread.Current.MaxOutputSizeMb, reread.Current.ExistingOutputFile, reread.Current.Theme));
    }

    [Fact]
    public async Task A_corrupt_settings_file_is_set_aside_and_reported_at_start()
    {
        using var app = new TestApp();
        app.Paths.EnsureCreated();
        File.WriteAllText(app.Paths.SettingsFile, "{ kaputt");

        await app.StartAsync();

        Assert.Equal(StoreLoadState.Recovered, app.Services.Settings.LoadState);
        Assert.Contains(app.Notifications, n => n.Contains("Einstellungsdatei war beschädigt"));
        Assert.Equal(20, app.Services.Settings.Current.MaxOutputSizeMb);
        Assert.False(File.Exists(app.Paths.SettingsFile));
        Assert.Single(Directory.GetFiles(app.Paths.Root, "settings.json.defekt-*"));
    }

    [Fact]
    public async Task About_page_shows_version_and_vendor()
    {
        using var app = await new TestApp().StartAsync();

        app.Main.NavigateCommand.Execute(AppPage.About);

        Assert.True(app.Main.IsAboutPage);
        Assert.False(string.IsNullOrWhiteSpace(app.Main.About.Version));
        Assert.Equal(app.Main.Version, app.Main.About.Version);
        Assert.Equal(XRechnung.PdfEmbedder.AppServicesFactory.Vendor, app.Main.About.Vendor);
        Assert.Equal(app.Paths.Root, app.Main.Settings.DataFolder);
    }
}
