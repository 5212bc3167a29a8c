/*
 * Drives the setup wizard, with the current step held in Page. Every command's CanExecute depends
 * on Page, so the Page setter refreshes all six commands. The constructor looks up an existing
 * installation, picks the scope and then sets the first page: Blocked if the installed program is
 * running, otherwise Welcome. InstallAsync installs either in this process or by starting this
 * executable elevated with quiet-install arguments and reading its SetupResult JSON file. It ends
 * on Done or Error, depending only on whether an error message was set.
 */
using System.IO;
using System.Security;
using XRechnung.Suite.Mvvm;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// The setup wizard: Welcome → Terms (only with terms of use) → Options → Installing → Done,
/// or Error resp. Blocked while the installed program is running.
/// </summary>
public sealed class SetupViewModel : ObservableObject
{
    private readonly InstallEngine _engine;
    private SetupPage _page;
    private bool _termsAccepted;
    private InstallScope _scope;
    private bool _createDesktopShortcut;
    private string? _progressText;
    private string? _errorMessage;
    private string? _installedExecutable;

    public SetupViewModel(ProductDescriptor product)
    {
        Product = product;
        _engine = new InstallEngine(product);
        // If looking up the existing installation is refused for security or access reasons, the
        // wizard goes on as a fresh installation.
        try
        {
            Existing = _engine.FindExisting();
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            Existing = null;
        }

        // Machine is the default; a reinstallation keeps the existing installation's scope.
        _scope = Existing?.Scope ?? InstallScope.Machine;
        // Next moves on only from Welcome, or from Terms once the terms are accepted; Options
        // moves on through InstallCommand instead.
        NextCommand = new RelayCommand(Next, () => Page == SetupPage.Welcome || (Page == SetupPage.Terms && TermsAccepted));
        // Back is allowed from Error too, which returns to Options.
        BackCommand = new RelayCommand(Back, () => Page is SetupPage.Terms or SetupPage.Options or SetupPage.Error);
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => Page == SetupPage.Options);
        RecheckCommand = new RelayCommand(CheckRunning, () => Page == SetupPage.Blocked);
        LaunchCommand = new RelayCommand(Launch, () => Page == SetupPage.Done && InstalledExecutable is not null);
        // Closing is refused while the installation is running.
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty), () => Page != SetupPage.Installing);
        // This must run after the commands are created, because the Page setter notifies each of
        // them.
        CheckRunning();
    }

    /// <summary>Asks the window to close.</summary>
    public event EventHandler? CloseRequested;

    public ProductDescriptor Product { get; }

    public ExistingInstallation? Existing { get; }

    public bool IsUpdate => Existing is not null;

    public string WelcomeText => Existing is { } existing
        ? $"Version {existing.Version ?? "unbekannt"} ist bereits installiert ({ScopeText(existing.Scope)}, {existing.InstallDirectory}). Sie wird auf Version {Product.Version} aktualisiert bzw. repariert."
        : $"Dieses Setup installiert {Product.DisplayName} {Product.Version} auf diesem Computer.";

    public TermsOfUse? Terms => Product.Terms;

    public SetupPage Page
    {
        get => _page;
        private set
        {
            if (SetProperty(ref _page, value))
            {
                NextCommand.NotifyCanExecuteChanged();
                BackCommand.NotifyCanExecuteChanged();
                InstallCommand.NotifyCanExecuteChanged();
                RecheckCommand.NotifyCanExecuteChanged();
                LaunchCommand.NotifyCanExecuteChanged();
                CloseCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool TermsAccepted
    {
        get => _termsAccepted;
        set
        {
            if (SetProperty(ref _termsAccepted, value)) NextCommand.NotifyCanExecuteChanged();
        }
    }

    public InstallScope Scope
    {
        get => _scope;
        set
        {
            // During an update the scope is fixed, so a set is ignored; otherwise the install
            // directory and elevation need, which both depend on Scope, are announced again.
            if (CanChangeScope && SetProperty(ref _scope, value))
            {
                OnPropertiesChanged(nameof(InstallDirectory), nameof(RequiresElevation));
            }
        }
    }

    public bool CanChangeScope => Existing is null;

    public string InstallDirectory => _engine.InstallDirectory(Scope);

    public bool CreateDesktopShortcut
    {
        get => _createDesktopShortcut;
        set => SetProperty(ref _createDesktopShortcut, value);
    }

    /// <summary>A per-machine install without administrative rights runs the setup elevated (UAC).</summary>
    public bool RequiresElevation => Scope == InstallScope.Machine && !InstallEngine.IsElevated();

    public string? ProgressText
    {
        get => _progressText;
        private set => SetProperty(ref _progressText, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>The note after a first installation; null after an update.</summary>
    public CompletionNote? CompletionNote => IsUpdate ? null : Product.FirstInstallNote;

    public string? InstalledExecutable
    {
        get => _installedExecutable;
        private set => SetProperty(ref _installedExecutable, value);
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand InstallCommand { get; }
    public RelayCommand RecheckCommand { get; }
    public RelayCommand LaunchCommand { get; }
    public RelayCommand CloseCommand { get; }

    private static string ScopeText(InstallScope scope) => scope == InstallScope.Machine ? "für alle Benutzer" : "nur für einen Benutzer";

    /// <summary>
    /// RecheckCommand runs this again, and it leaves Blocked for Welcome once the program is no
    /// longer running.
    /// </summary>
    private void CheckRunning() =>
        Page = Existing is not null && InstallEngine.IsRunning(Existing.ExecutablePath(Product)) ? SetupPage.Blocked : SetupPage.Welcome;

    /// <summary>
    /// Example: with terms, Welcome leads to Terms and then Options; without terms, Welcome leads
    /// straight to Options.
    /// </summary>
    private void Next() => Page = Page == SetupPage.Welcome && Terms is not null ? SetupPage.Terms : SetupPage.Options;

    /// <summary>
    /// Options returns to Terms only when terms exist, otherwise to Welcome; Error returns to
    /// Options; Terms returns to Welcome.
    /// </summary>
    private void Back() => Page = Page switch
    {
        SetupPage.Options when Terms is not null => SetupPage.Terms,
        SetupPage.Error => SetupPage.Options,
        _ => SetupPage.Welcome,
    };

    private async Task InstallAsync()
    {
        Page = SetupPage.Installing;
        // Progress is created on the UI thread and so captures its synchronization context, which
        // posts ProgressText updates from the worker back to the UI thread.
        var progress = new Progress<string>(text => ProgressText = text);
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, where the property and Page setters
            // below must run.
            var (installed, error) = RequiresElevation
                ? await Task.Run(InstallElevated).ConfigureAwait(true)
                : await Task.Run(() => InstallHere(progress)).ConfigureAwait(true);
            InstalledExecutable = installed;
            ErrorMessage = error;
        }
        catch (Exception ex) when (ex is InstallException or IOException or UnauthorizedAccessException or SecurityException or InvalidOperationException)
        {
            ErrorMessage = ex.Message;
        }

        Page = ErrorMessage is null ? SetupPage.Done : SetupPage.Error;
    }

    private (string? Installed, string? Error) InstallHere(IProgress<string> progress)
    {
        // A prerequisite check that returns text stops the installation before anything is
        // installed and shows that text as the error.
        if (Product.InstallPrerequisite?.Invoke() is { } prerequisiteError)
        {
            return (null, prerequisiteError);
        }

        // The terms version is passed only when the product has terms.
        return (_engine.Install(new InstallOptions(Scope, CreateDesktopShortcut, Terms?.Version), progress), null);
    }

    /// <summary>Runs this executable elevated as a quiet install and reads its result file.</summary>
    private (string? Installed, string? Error) InstallElevated()
    {
        // A new GUID in the file name keeps each run's result file separate.
        var resultFile = Path.Combine(Path.GetTempPath(), $"XRPE-Setup-{Guid.NewGuid():N}.json");
        var arguments = new List<string> { "--install", "--quiet", "--result-file", resultFile };
        // With terms, Options can be reached only through the Terms page after they were accepted,
        // so the elevated process is told they are accepted.
        if (Terms is not null) arguments.Add("--accept-terms");
        if (CreateDesktopShortcut) arguments.Add("--desktop");

        var exitCode = InstallEngine.RunElevated(Environment.ProcessPath!, arguments);
        // A null exit code is read as a declined UAC prompt.
        if (exitCode is null)
        {
            return (null, "Die Anfrage nach Administratorrechten wurde abgelehnt. Die Anwendung wurde nicht installiert.");
        }

        // TryRead returns null for a missing or incomplete file; the message then falls back to
        // the exit code, e.g. exit code 2 gives "…mit Fehlercode 2 beendet."
        var result = SetupResult.TryRead(resultFile);
        File.Delete(resultFile);
        return result is { Success: true }
            ? (result.InstalledPath, null)
            : (null, result?.Message ?? $"Die Installation wurde mit Fehlercode {exitCode} beendet.");
    }

    private void Launch()
    {
        // The wizard asks to close as soon as the installed program has been started.
        InstallEngine.Launch(InstalledExecutable!);
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
