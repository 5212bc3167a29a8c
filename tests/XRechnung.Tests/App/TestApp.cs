using XRechnung.PdfEmbedder;
using XRechnung.PdfEmbedder.ViewModels;
using XRechnung.Suite.Platform;

namespace XRechnung.Tests.App;

/// <summary>Dialog double: answers with the scripted button values in turn, else with the cancel button.</summary>
internal sealed class ScriptedDialogs : IDialogService
{
    public Queue<string> Answers { get; } = new();
    public List<DialogRequest> Requests { get; } = [];

    public DialogResponse Show(DialogRequest request)
    {
        Requests.Add(request);
        // Scripted answers are used first. Once the queue is empty, the first button marked
        // IsCancel answers, and "ok" answers if no button is marked. Every request is recorded,
        // and the second response value is false in every case.
        var value = Answers.Count > 0 ? Answers.Dequeue() : request.Buttons.FirstOrDefault(b => b.IsCancel)?.Value ?? "ok";
        return new DialogResponse(value, false);
    }
}

/// <summary>File picker double: the save target a test sets; every other choice is cancelled.</summary>
internal sealed class TestFilePicker : IFilePickerService
{
    public string? SaveTarget { get; set; }

    public string? OpenFile(FilePickerOptions options) => null;
    public IReadOnlyList<string> OpenFiles(FilePickerOptions options) => [];
    /// <summary>
    /// SaveTarget stays null until a test sets it, so a save prompt counts as cancelled by default.
    /// </summary>
    public string? SaveFile(FilePickerOptions options) => SaveTarget;
    public string? PickFolder(string title, string? initialDirectory) => null;
}

internal sealed class TestShell : IShellService
{
    public List<string> Opened { get; } = [];
    /// <summary>
    /// Folder opens and explorer reveals share one list, so tests see them in call order but cannot
    /// tell them apart.
    /// </summary>
    public void OpenFolder(string folderPath) => Opened.Add(folderPath);
    public void ShowInExplorer(string filePath) => Opened.Add(filePath);
}

internal sealed class TestClipboard : IClipboardService
{
    public string? Text { get; private set; }
    public void SetText(string text) => Text = text;
    public string? TryGetText() => Text;
    public IReadOnlyList<string> TryGetFileDropList() => [];
}

internal sealed class TestTheme : IThemeService
{
    public AppTheme Current { get; private set; }
    public event EventHandler? ThemeChanged;

    public void Apply(AppTheme theme)
    {
        Current = theme;
        // Current is set before the event fires, so handlers read the new theme.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>The program as its start composes it, with test doubles for the five UI services and a temporary data folder.</summary>
internal sealed class TestApp : IDisposable
{
    public TestApp(TestFolder? folder = null)
    {
        Folder = folder ?? new TestFolder();
        // Both data folders lie inside the test folder, so a later TestApp over the same folder
        // finds what an earlier one stored.
        Paths = new AppDataPaths(Folder.File("Daten"), Folder.File("Roaming"));
    }

    public TestFolder Folder { get; }
    public AppDataPaths Paths { get; }
    public ScriptedDialogs Dialogs { get; } = new();
    public TestFilePicker FilePicker { get; } = new();
    public TestShell Shell { get; } = new();
    public TestClipboard Clipboard { get; } = new();
    public TestTheme Theme { get; } = new();
    /// <summary>
    /// Services and Main stay null until StartAsync runs, and Workspace dereferences Main.
    /// </summary>
    public AppServices Services { get; private set; } = null!;
    public MainViewModel Main { get; private set; } = null!;
    public WorkspaceViewModel Workspace => Main.Workspace;

    public async Task<TestApp> StartAsync(params string[] files)
    {
        Services = AppServicesFactory.Create(Dialogs, FilePicker, Shell, Clipboard, Theme, Paths);
        Main = new MainViewModel(Services);
        await Main.InitializeAsync(files);
        return this;
    }

    /// <summary>Loads an invoice from Data/ and adds PDFs written into the test folder.</summary>
    public async Task PrepareAsync(string invoice = "ubl-invoice.xml", params string[] pdfs)
    {
        // A file already in the test folder under that name wins over the copy from Data, so a
        // test can write a changed invoice first.
        var invoicePath = System.IO.File.Exists(Folder.File(invoice)) ? Folder.File(invoice) : Folder.CopyData(invoice);
        await Workspace.LoadInvoiceAsync(invoicePath);
        // PDF names follow the same rule: existing files are added as they are, and any other name
        // is generated with WritePdf.
        await Workspace.AddPdfsAsync(pdfs.Select(name => System.IO.File.Exists(Folder.File(name)) ? Folder.File(name) : Folder.WritePdf(name)).ToList());
    }

    public string[] Notifications => Main.Notifications.Items.Select(n => n.Message).ToArray();

    /// <summary>
    /// Dispose removes the folder even when it came from another TestApp, so it removes the data of
    /// every app that shares it.
    /// </summary>
    public void Dispose() => Folder.Dispose();
}
