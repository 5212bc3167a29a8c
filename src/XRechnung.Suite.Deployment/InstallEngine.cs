using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Raised when an installation or uninstallation step cannot be completed. The message is
/// shown to the end user, so it is worded accordingly.
/// </summary>
public sealed class InstallException : Exception
{
    public InstallException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// What to install and how.
/// </summary>
public sealed record InstallOptions(
    InstallScope Scope,
    bool CreateDesktopShortcut,
    string? AcceptedTermsVersion = null);

/// <summary>
/// An installation that is already present, as reported by the Windows uninstall registry.
/// </summary>
public sealed record ExistingInstallation(
    InstallScope Scope,
    string InstallDirectory,
    string? Version)
{
    public string ExecutablePath(ProductDescriptor product) => Path.Combine(InstallDirectory, product.ExecutableName);
}

/// <summary>
/// Installs, repairs, updates and removes the application. One implementation serves all
/// products: the difference is a <see cref="ProductDescriptor"/> value.
/// </summary>
/// <remarks>
/// The installation consists of the installation directory, the shortcuts, the uninstall
/// registry entry and the install marker.
/// </remarks>
public sealed class InstallEngine
{
    private const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Name of the marker written into the install directory.
    /// </summary>
    private const string MarkerFileName = "install.json";

    private readonly ProductDescriptor _product;

    public InstallEngine(ProductDescriptor product) => _product = product;

    /// <summary>
    /// Whether the current process runs with administrative rights. A per-machine installation
    /// must not fall back to a per-user location, so the caller asks for elevation instead.
    /// </summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public string InstallDirectory(InstallScope scope) => _product.InstallDirectory(scope);

    /// <summary>
    /// Finds an installation previously registered with Windows, machine-wide first.
    /// </summary>
    public ExistingInstallation? FindExisting()
    {
        var roots = new (RegistryKey Root, InstallScope Scope)[]
        {
            (Registry.LocalMachine, InstallScope.Machine),
            (Registry.CurrentUser, InstallScope.User)
        };

        foreach (var (root, scope) in roots)
        {
            using var key = root.OpenSubKey(UninstallRoot + @"\" + _product.UninstallKeyName);
            // Entries whose InstallLocation is missing or no longer exists are skipped. A stale
            // machine entry therefore falls through to the per-user entry.
            if (key?.GetValue("InstallLocation") is not string location || !Directory.Exists(location))
                continue;

            // DisplayVersion may be absent, giving a null version.
            return new ExistingInstallation(scope, location, key.GetValue("DisplayVersion") as string);
        }

        return null;
    }

    /// <summary>
    /// Copies the running executable into the install directory, creates the shortcuts and
    /// registers the installation. Safe to run repeatedly: an already running instance blocks
    /// this, everything else is overwritten.
    /// </summary>
    public string Install(InstallOptions options, IProgress<string>? progress = null)
    {
        // This is checked before anything is touched, so a per-machine install without elevation
        // changes nothing.
        if (options.Scope == InstallScope.Machine && !IsElevated())
            throw new InstallException("Für die Installation für alle Benutzer sind Administratorrechte erforderlich.");

        var source = Environment.ProcessPath
            ?? throw new InstallException("Der Pfad der Setup-Datei konnte nicht ermittelt werden.");
        var directory = InstallDirectory(options.Scope);
        var target = Path.Combine(directory, _product.ExecutableName);

        progress?.Report("Programmordner wird vorbereitet …");
        Directory.CreateDirectory(directory);

        // When the setup runs from the installed copy, source and target are the same file.
        // Copying it onto itself would fail, so only the shortcuts and registration are refreshed.
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(target) && IsRunning(target))
                throw new InstallException($"{_product.DisplayName} ist noch geöffnet. Bitte schließen Sie das Programm – auch in anderen angemeldeten Windows-Sitzungen – und starten Sie das Setup erneut.");

            progress?.Report("Programmdatei wird kopiert …");
            CopyExecutable(source, target);
        }

        progress?.Report("Verknüpfungen werden angelegt …");
        var startMenu = StartMenuShortcutPath(options.Scope);
        ShellLink.Create(startMenu, target, _product.Description);

        string? desktop = null;
        if (options.CreateDesktopShortcut)
        {
            desktop = DesktopShortcutPath(options.Scope);
            ShellLink.Create(desktop, target, _product.Description);
        }
        else
        {
            // Running the setup again without the desktop option removes a shortcut created by an
            // earlier run.
            TryDelete(DesktopShortcutPath(options.Scope));
        }

        progress?.Report("Anwendung wird registriert …");
        Register(options.Scope, directory, target);
        // The marker is rewritten on every install. The desktop entry is null when no desktop
        // shortcut was created.
        WriteMarker(directory, options, startMenu, desktop);

        progress?.Report("Installation abgeschlossen.");
        return target;
    }

    private static void CopyExecutable(string source, string target)
    {
        var staging = target + ".neu";
        try
        {
            File.Copy(source, staging, overwrite: true);
            // The target is replaced only after a complete copy exists. A failed copy leaves the
            // previous executable untouched, and the staging file is removed in the handlers
            // below.
            File.Move(staging, target, overwrite: true);
        }
        catch (IOException ex)
        {
            TryDelete(staging);
            throw new InstallException(
                "Die Programmdatei konnte nicht ersetzt werden. Bitte schließen Sie die Anwendung (auch in anderen Benutzersitzungen) und versuchen Sie es erneut.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            TryDelete(staging);
            throw new InstallException(File.Exists(target)
                    ? "Die vorhandene Programmdatei konnte nicht ersetzt werden – sie wird vermutlich noch verwendet oder ist schreibgeschützt. Bitte schließen Sie die Anwendung (auch in anderen Benutzersitzungen) und versuchen Sie es erneut."
                    : "Keine Schreibberechtigung für den Programmordner.", ex);
        }
    }

    private void Register(InstallScope scope, string directory, string executable)
    {
        var root = scope == InstallScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        using var key = root.CreateSubKey(UninstallRoot + @"\" + _product.UninstallKeyName, writable: true)
            ?? throw new InstallException("Der Eintrag unter „Apps und Features“ konnte nicht angelegt werden.");

        // EstimatedSize is given in kilobytes. For example, 52,428,800 bytes gives 51,200. The
        // value is clamped so that it fits the DWORD below.
        var sizeKb = new FileInfo(executable).Length / 1024;

        key.SetValue("DisplayName", _product.DisplayName);
        key.SetValue("DisplayVersion", _product.Version);
        key.SetValue("Publisher", _product.Publisher);
        key.SetValue("DisplayIcon", $"\"{executable}\",0");
        key.SetValue("InstallLocation", directory);
        // The path is quoted because install directories may contain spaces.
        key.SetValue("UninstallString", $"\"{executable}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{executable}\" --uninstall --quiet");
        // The invariant culture keeps the yyyyMMdd digits independent of the user's calendar and
        // locale.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
        // These values hide the Modify and Repair actions in Apps & Features.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        key.SetValue("InstallScope", scope.ToString());
    }

    private void WriteMarker(string directory, InstallOptions options, string startMenu, string? desktop)
    {
        var marker = new Dictionary<string, string?>
        {
            ["product"] = _product.DisplayName,
            ["version"] = _product.Version,
            ["scope"] = options.Scope.ToString(),
            ["installedAt"] = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["startMenuShortcut"] = startMenu,
            ["desktopShortcut"] = desktop
        };

        // Without an accepted terms version, the three terms fields are left out of the marker
        // rather than written as null.
        if (options.AcceptedTermsVersion is { } accepted)
        {
            marker["termsAccepted"] = accepted;
            marker["termsAcceptedAt"] = DateTimeOffset.Now.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            marker["termsAcceptedBy"] = Environment.UserDomainName + @"\" + Environment.UserName;
        }

        File.WriteAllText(Path.Combine(directory, MarkerFileName), JsonSerializer.Serialize(marker, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Removes the installation: program files, shortcuts, uninstall entry. User data is
    /// deliberately left alone; see <see cref="RemoveUserData"/>.
    /// </summary>
    public void Uninstall(InstallScope scope, string installDirectory, IProgress<string>? progress = null)
    {
        if (scope == InstallScope.Machine && !IsElevated())
            throw new InstallException("Für die Deinstallation einer Installation für alle Benutzer sind Administratorrechte erforderlich.");

        var executable = Path.Combine(installDirectory, _product.ExecutableName);
        // This is checked before anything is deleted, so a running instance leaves the
        // installation complete.
        if (IsRunning(executable))
            throw new InstallException(UninstallPlanning.StillRunningMessage(_product.DisplayName));

        progress?.Report("Programmdateien werden entfernt …");
        // The executable goes first. If it stays locked, the exception leaves the shortcuts and
        // the uninstall entry in place, so the removal can be started again from the same entry.
        DeleteWithRetry(executable, _product.DisplayName);

        progress?.Report("Verknüpfungen werden entfernt …");
        TryDelete(StartMenuShortcutPath(scope));
        TryDelete(DesktopShortcutPath(scope));
        TryDelete(Path.Combine(installDirectory, MarkerFileName));
        // Removes a staging copy that an interrupted copy in CopyExecutable may have left behind.
        TryDelete(executable + ".neu");

        // The directories are removed only when empty; best effort.
        try
        {
            if (Directory.Exists(installDirectory) && !Directory.EnumerateFileSystemEntries(installDirectory).Any())
                Directory.Delete(installDirectory);

            var shared = Path.GetDirectoryName(installDirectory);
            // The parent directory is removed only for per-machine installs, and only when it is
            // empty.
            if (scope == InstallScope.Machine && shared is not null
                && Directory.Exists(shared) && !Directory.EnumerateFileSystemEntries(shared).Any())
            {
                Directory.Delete(shared);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        progress?.Report("Registrierung wird entfernt …");
        var root = scope == InstallScope.Machine ? Registry.LocalMachine : Registry.CurrentUser;
        // The registry entry goes last, so it remains as long as something is still installed. A
        // missing key is ignored, which makes a repeated uninstall harmless.
        root.DeleteSubKeyTree(UninstallRoot + @"\" + _product.UninstallKeyName, throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Removes the per-user data of an installed version. Only offered explicitly, never by default.
    /// </summary>
    public void RemoveUserData()
    {
        // UserDataDirectory is relative to LocalApplicationData; Path.Combine keeps a rooted value.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _product.UserDataDirectory);
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// Deletes a file, retrying briefly: right after a process exits the OS may still hold the
    /// executable for a moment. A file that stays locked is reported.
    /// </summary>
    private static void DeleteWithRetry(string path, string displayName)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                if (File.Exists(path))
                {
                    // A read-only attribute would make File.Delete throw
                    // UnauthorizedAccessException, so it is cleared first.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // At most 20 attempts with 19 pauses of 250 ms between them, about 4.75 seconds in
                // total, before the lock is reported.
                if (attempt >= 20)
                    throw new InstallException(UninstallPlanning.FileLockedMessage(displayName, path), ex);
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Whether a process using this executable exists anywhere on the machine – including
    /// other signed-in Windows sessions, where replacing or deleting the file would fail.
    /// </summary>
    public static bool IsRunning(string executablePath)
    {
        // Both sides are normalised with GetFullPath so that relative or differently written paths
        // compare equal.
        var fullPath = Path.GetFullPath(executablePath);
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
        {
            using (process)
            {
                // The setup itself may be the installed executable (for example during uninstall
                // or a repair), and it must not block itself.
                if (process.Id == Environment.ProcessId)
                    continue;
                try
                {
                    if (process.HasExited)
                        continue;
                    // A process whose main module path cannot be read counts as running, like a
                    // matching path. A false "running" only blocks the step, while a false "not
                    // running" would race the file replacement or deletion.
                    if (process.MainModule?.FileName is not { } file
                        || string.Equals(Path.GetFullPath(file), fullPath, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Processes of another session may not be inspectable.
                    // Treat an uninspectable match as running rather than racing its deletion.
                    return true;
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the lookup and the query: not running.
                }
            }
        }
        return false;
    }

    private string StartMenuShortcutPath(InstallScope scope)
    {
        var folder = Environment.GetFolderPath(scope == InstallScope.Machine
            ? Environment.SpecialFolder.CommonStartMenu
            : Environment.SpecialFolder.StartMenu);
        return Path.Combine(folder, _product.DisplayName + ".lnk");
    }

    private string DesktopShortcutPath(InstallScope scope)
    {
        var folder = Environment.GetFolderPath(scope == InstallScope.Machine
            ? Environment.SpecialFolder.CommonDesktopDirectory
            : Environment.SpecialFolder.Desktop);
        return Path.Combine(folder, _product.DisplayName + ".lnk");
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException) { }          // best effort: a leftover file is harmless
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Starts an executable with administrative rights and waits for it. Returns null when the
    /// user dismisses the elevation prompt.
    /// </summary>
    public static int? RunElevated(string executable, IEnumerable<string> arguments)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = string.Join(' ', arguments.Select(Quote))
        };

        try
        {
            using var process = Process.Start(startInfo);
            // When the shell starts no new process, -1 is returned. Null stays reserved for a
            // declined elevation prompt.
            if (process is null)
                return -1;
            process.WaitForExit();
            return process.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // elevation declined
        {
            return null;                                                                    // distinct from process exit code -1
        }
    }

    /// <summary>Quotes one argument for the command line.</summary>
    public static string Quote(string argument)
        => !argument.Contains(' ', StringComparison.Ordinal) && !argument.Contains('"', StringComparison.Ordinal)
            ? argument
            : "\"" + argument.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";

    /// <summary>Starts the installed application.</summary>
    public static void Launch(string executable)
    {
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(executable)
        };
        // The handle is released at once. The application keeps running independently and is not
        // waited for.
        Process.Start(startInfo)?.Dispose();
    }

    /// <summary>
    /// Deletes a file once this process has exited. A running executable cannot delete itself,
    /// so a detached script waits.
    /// </summary>
    public static void ScheduleSelfDelete(string path)
    {
        // Three pings to the local host wait roughly two seconds, giving this process time to
        // exit. The "&" runs del whatever ping returns.
        var script = $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{path}\"";
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), script)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            Process.Start(startInfo)?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // best effort: the running executable can be removed manually
        }
    }
}
