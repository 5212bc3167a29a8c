/*
 * Routes a setup start to one of five paths: the interactive wizard, a quiet install, an
 * interactive or quiet uninstall, or the elevated uninstall helper. Run checks the arguments in a
 * fixed order, so "--uninstall-run" wins over "--install", which wins over "--uninstall". An
 * uninstall may first hand over to a temporary copy of the executable. That copy waits for the
 * original process to end and schedules its own deletion when it finishes. A non-elevated removal
 * of a machine-scope installation starts another temporary copy elevated with "--uninstall-run"
 * and reads its outcome from a JSON result file.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using XRechnung.Suite.DesignSystem;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Decides whether the running executable is the setup (by its own name or a <c>--setup</c>
/// argument) and, if so, runs the wizard resp. installs quietly. The calling entry application
/// then must not start its UI. Silent installation: <c>--install [--quiet] [--scope user]
/// [--desktop] [--result-file &lt;path&gt;] [--accept-terms]</c>;
/// silent removal: <c>--uninstall --quiet</c>.
/// </summary>
public static class SetupBootstrapper
{
    /// <summary>
    /// Marks the elevated helper start. The scope and the install directory follow as the next two
    /// arguments; RemoveProgramElevated builds them and RunUninstallHelper parses them.
    /// </summary>
    private const string UninstallRunArgument = "--uninstall-run";

    /// <summary>
    /// Any of the four setup arguments is enough, whatever the file name. Example:
    /// "Product-Setup.exe" with no arguments gives true, with "--run" gives false, and "Editor.exe
    /// --uninstall" gives true. A null path counts as empty, so it matches no name.
    /// </summary>
    public static bool IsSetupInvocation(IReadOnlyList<string> args, string processPath)
    {
        if (args.Any(a => a is "--setup" or "--install" or "--uninstall" or UninstallRunArgument))
        {
            return true;
        }
        // An executable named like the setup runs it unless started with the run argument.
        return Path.GetFileNameWithoutExtension(processPath ?? string.Empty)
                   .Contains("setup", StringComparison.OrdinalIgnoreCase)
               && !args.Any(a => a == "--run");
    }

    /// <summary>
    /// Runs the setup and returns the process exit code (0 = success).
    /// </summary>
    public static int Run(IReadOnlyList<string> args, ProductDescriptor product)
    {
        try
        {
            // Checked first so the elevated helper, whose arguments also carry "--result-file",
            // never reaches the other paths.
            if (args.Contains(UninstallRunArgument))
            {
                return RunUninstallHelper(args, product);
            }
            if (args.Contains("--install"))
            {
                return RunQuietInstall(args, product);
            }
            if (args.Contains("--uninstall"))
            {
                // When a temporary copy has taken over, this process ends at once with 0 and the
                // copy does the removal.
                if (TryRelocate(args, product))
                {
                    return 0;
                }
                // In a relocated copy this blocks until the original process exits, so the
                // original executable is no longer running when it is removed.
                WaitForOriginal(args);
                try
                {
                    return args.Contains("--quiet")
                        ? RunQuietUninstall(product)
                        : RunInteractiveUninstall(product);
                }
                finally
                {
                    // A relocated temporary copy deletes its own file once it has finished.
                    if (args.Contains("--relocated"))
                    {
                        // Runs whether the removal succeeded or threw.
                        InstallEngine.ScheduleSelfDelete(Environment.ProcessPath!);
                    }
                }
            }

            return RunInteractiveSetup(product);
        }
        catch (Exception ex) when (ex is InstallException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // With "--quiet" the error is reported only through exit code 1, with no dialog.
            // Exception types not listed in the filter propagate.
            if (!args.Contains("--quiet"))
            {
                MessageBox.Show(ex.Message, product.DisplayName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return 1;
        }
    }

    private static Application CreateApplication()
    {
        // Closing the main window ends app.Run, whose return value becomes the process exit code.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // The light theme dictionary is merged before the design system dictionary, and the theme
        // is then applied explicitly.
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ThemeManager.ThemeUri(AppTheme.Light) });
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/XRechnungSuite.DesignSystem;component/DesignSystem.xaml", UriKind.Absolute)
        });
        ThemeManager.Instance.Apply(AppTheme.Light);
        return app;
    }

    private static int RunInteractiveSetup(ProductDescriptor product)
    {
        var app = CreateApplication();
        var window = new SetupWindow(new SetupViewModel(product));
        app.MainWindow = window;
        return app.Run(window);
    }

    private static int RunQuietInstall(IReadOnlyList<string> args, ProductDescriptor product)
    {
        // ValueAfter returns null when a flag is missing or comes last. The scope is User only for
        // "--scope user" (any casing). Every other value, or no flag at all, gives Machine.
        var resultFile = ValueAfter(args, "--result-file");
        // With --result-file the outcome is also written there; otherwise the process exit code
        // is the only status.
        var scope = string.Equals(ValueAfter(args, "--scope"), "user", StringComparison.OrdinalIgnoreCase)
            ? InstallScope.User : InstallScope.Machine;
        try
        {
            // The prerequisite runs before the terms check, so a quiet run without
            // "--accept-terms" can still install the prerequisite before it fails.
            var prerequisiteError = product.InstallPrerequisite?.Invoke();
            if (prerequisiteError is not null)
            {
                throw new InstallException(prerequisiteError);
            }

            // Terms block the install only when the product defines them. The accepted terms
            // version is then passed on in InstallOptions.
            if (product.Terms is not null && !args.Contains("--accept-terms"))
            {
                throw new InstallException(
                    $"Die Installation setzt die Zustimmung zu den {product.Terms.Title} voraus. Für die unbeaufsichtigte Installation bitte den Parameter --accept-terms angeben (die Nutzungsbedingungen sind in der Dokumentation enthalten).");
            }

            var engine = new InstallEngine(product);
            var existing = engine.FindExisting();
            // An existing installation's scope overrides any "--scope" argument.
            if (existing is not null)
            {
                // Reinstallation keeps the existing installation's scope.
                scope = existing.Scope;
            }
            var installed = engine.Install(new InstallOptions(
                scope, args.Contains("--desktop"), product.Terms?.Version));

            if (resultFile is not null)
            {
                new SetupResult(true, "OK", installed).Write(resultFile);
            }
            return 0;
        }
        catch (Exception ex) when (ex is InstallException or IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException)
        {
            // The failure message is written only when "--result-file" was given; otherwise exit
            // code 1 is the only status.
            if (resultFile is not null)
            {
                new SetupResult(false, ex.Message, null).Write(resultFile);
            }
            return 1;
        }
    }

    private static int RunInteractiveUninstall(ProductDescriptor product)
    {
        var app = CreateApplication();
        // The window gets a callback that runs the removal on a thread-pool thread, so the dialog
        // stays responsive while files are deleted.
        var window = new UninstallWindow(product, removeData => Task.Run(() => Uninstall(product, removeData)));
        app.MainWindow = window;
        return app.Run(window);
    }

    /// <summary>
    /// Quiet removal never deletes user data.
    /// </summary>
    private static int RunQuietUninstall(ProductDescriptor product) =>
        Uninstall(product, removeUserData: false).Success ? 0 : 1;

    /// <summary>
    /// Starts a temporary copy of the setup for the removal when the running executable must be
    /// moved out of the way; returns true if the copy has taken over.
    /// </summary>
    private static bool TryRelocate(IReadOnlyList<string> args, ProductDescriptor product)
    {
        var processPath = Environment.ProcessPath;
        // UninstallPlanning decides from the arguments, the running path and the found install
        // directory whether a temporary copy must take over.
        var existing = new InstallEngine(product).FindExisting();
        if (!UninstallPlanning.NeedsRelocation(args, processPath, existing?.InstallDirectory))
        {
            return false;
        }

        // A new Guid gives each copy a unique name in the temp folder.
        var copyPath = UninstallPlanning.RelocatedCopyPath(
            Path.GetTempPath(), product.ExecutableName, Guid.NewGuid());
        File.Copy(processPath!, copyPath, overwrite: true);
        var startInfo = new ProcessStartInfo(copyPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath()
        };
        // The arguments include this process's id, so the copy can wait for this process to exit.
        foreach (var argument in UninstallPlanning.RelocatedArguments(args, Environment.ProcessId))
        {
            startInfo.ArgumentList.Add(argument);
        }
        // The copy is not awaited; its process handle is released at once.
        Process.Start(startInfo)?.Dispose();
        return true;
    }

    private static void WaitForOriginal(IReadOnlyList<string> args)
    {
        // No wait id means this process is not a relocated copy, so there is nothing to wait for.
        var processId = UninstallPlanning.WaitPid(args);
        if (processId is null)
        {
            return;
        }

        try
        {
            using var original = Process.GetProcessById(processId.Value);
            // Waits at most 15 seconds and then continues even if the original is still running.
            original.WaitForExit(15000);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The original process has already exited.
        }
    }

    /// <summary>
    /// Returns a failure when no installation is found. Otherwise UninstallPlanning.Execute
    /// receives the program removal and, only if requested, the user-data removal (null otherwise).
    /// </summary>
    private static UninstallOutcome Uninstall(ProductDescriptor product, bool removeUserData)
    {
        var engine = new InstallEngine(product);
        var existing = engine.FindExisting();
        if (existing is null)
        {
            return new UninstallOutcome(false, "Es wurde keine Installation gefunden.", false);
        }

        return UninstallPlanning.Execute(
            () => RemoveProgram(engine, existing, product),
            removeUserData ? engine.RemoveUserData : null,
            product.DisplayName,
            product.UserDataDescription);
    }

    private static UninstallOutcome? RemoveProgram(
        InstallEngine engine, ExistingInstallation existing, ProductDescriptor product)
    {
        // A running executable stops the removal before any file is touched.
        if (InstallEngine.IsRunning(existing.ExecutablePath(product)))
        {
            return new UninstallOutcome(
                false, UninstallPlanning.StillRunningMessage(product.DisplayName), true);
        }
        // Machine-scope installations require elevation; elevate a
        // helper of the setup instead of failing on access denied.
        if (existing.Scope == InstallScope.Machine && !InstallEngine.IsElevated())
        {
            return RemoveProgramElevated(existing, product);
        }

        try
        {
            // A null result means the program was removed; any outcome returned here means
            // failure.
            engine.Uninstall(existing.Scope, existing.InstallDirectory);
            return null;
        }
        catch (InstallException ex)
        {
            return new UninstallOutcome(false, ex.Message, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new UninstallOutcome(
                false, "Die Deinstallation ist fehlgeschlagen: " + ex.Message, true);
        }
    }

    private static UninstallOutcome? RemoveProgramElevated(ExistingInstallation existing, ProductDescriptor product)
    {
        var helperPath = UninstallPlanning.RelocatedCopyPath(
            Path.GetTempPath(), product.ExecutableName, Guid.NewGuid());
        File.Copy(Environment.ProcessPath!, helperPath, overwrite: true);
        // The elevated helper reports through this randomly named file, because its output cannot
        // be read directly.
        var resultFile = Path.Combine(Path.GetTempPath(), $"XRPE-Uninstall-{Guid.NewGuid():N}.json");

        var helperArgs = new List<string>
        {
            UninstallRunArgument, existing.Scope.ToString(), existing.InstallDirectory,
            "--result-file", resultFile
        };
        // A null exit code means the elevation request was declined. The helper never ran, so its
        // copy is deleted here.
        var exitCode = InstallEngine.RunElevated(helperPath, helperArgs);
        if (exitCode is null)
        {
            TryDelete(helperPath);
            return new UninstallOutcome(
                false,
                "Die Anfrage nach Administratorrechten wurde abgelehnt. Die Anwendung wurde nicht entfernt.",
                true);
        }

        var result = SetupResult.TryRead(resultFile);
        TryDelete(resultFile);
        // Success needs either a success result from the helper, or no readable result together
        // with exit code 0. Example: no result file and exit code 1 gives the "Fehlercode 1"
        // message.
        if (result is { Success: true } || (result is null && exitCode == 0))
        {
            return null;
        }
        return new UninstallOutcome(
            false,
            result?.Message ?? $"Die Deinstallation wurde mit Fehlercode {exitCode} beendet.",
            true);
    }

    private static int RunUninstallHelper(IReadOnlyList<string> args, ProductDescriptor product)
    {
        // Two values must follow the marker. Example: ["--uninstall-run", "Machine", dir] gives
        // index 0 and count 3, which passes the check.
        var argIndex = args.ToList().IndexOf(UninstallRunArgument);
        var resultFile = ValueAfter(args, "--result-file");
        try
        {
            if (argIndex < 0 || args.Count < argIndex + 3)
            {
                throw new InstallException("Ungültiger Aufruf der Deinstallation.");
            }
            // An unknown scope name makes Enum.Parse throw ArgumentException, which the filter
            // below turns into exit code 1.
            var scope = Enum.Parse<InstallScope>(args[argIndex + 1]);
            var installDirectory = args[argIndex + 2];

            new InstallEngine(product).Uninstall(scope, installDirectory);
            if (resultFile is not null)
            {
                new SetupResult(true, "OK").Write(resultFile);
            }
            return 0;
        }
        catch (Exception ex) when (ex is InstallException or IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            if (resultFile is not null)
            {
                new SetupResult(false, ex.Message).Write(resultFile);
            }
            return 1;
        }
        finally
        {
            // The helper is itself a temporary copy, so it schedules its own deletion whether it
            // succeeded or failed.
            InstallEngine.ScheduleSelfDelete(Environment.ProcessPath!);
        }
    }

    private static string? ValueAfter(IReadOnlyList<string> args, string name)
    {
        // Stops one before the end, so a flag in the last position yields null. Names are compared
        // case-insensitively.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // IO and access errors are ignored; any other exception still propagates.
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup only.
        }
    }
}
