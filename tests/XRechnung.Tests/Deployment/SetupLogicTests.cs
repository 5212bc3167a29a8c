/*
 * Tests the pure decision helpers behind uninstall and setup. UninstallPlanning decides whether a
 * running executable inside the install folder must relocate itself, and builds the relocated
 * copy's path and arguments. It also runs program removal before optional user-data removal.
 * SetupResult saves a result to a JSON file and reads it back, and InstallEngine.Quote quotes
 * command-line arguments. All paths lie under the temp folder.
 */
using XRechnung.Suite.Deployment;

namespace XRechnung.Tests.Deployment;

public sealed class SetupLogicTests
{
    /// <summary>
    /// This path has no trailing separator, so the checks below cover both forms.
    /// </summary>
    private static readonly string InstallDirectory = Path.Combine(Path.GetTempPath(), "Programme", "XRechnung PDF Embedder");

    [Fact]
    public void Only_an_executable_inside_the_install_folder_is_relocated_and_never_twice()
    {
        var inside = Path.Combine(InstallDirectory, "XRechnungPdfEmbedder.exe");
        string[] uninstall = ["--uninstall"];

        Assert.True(UninstallPlanning.NeedsRelocation(uninstall, inside, InstallDirectory + Path.DirectorySeparatorChar));
        // An upper-cased executable path still matches, so the folder comparison ignores case.
        Assert.True(UninstallPlanning.NeedsRelocation(uninstall, inside.ToUpperInvariant(), InstallDirectory));
        Assert.False(UninstallPlanning.NeedsRelocation(uninstall, Path.Combine(Path.GetTempPath(), "setup.exe"), InstallDirectory));
        // "XRechnung PDF Embedder alt" starts with the same characters but is a sibling folder, so
        // a plain string-prefix test would wrongly match.
        Assert.False(UninstallPlanning.NeedsRelocation(uninstall, InstallDirectory + " alt" + Path.DirectorySeparatorChar + "x.exe", InstallDirectory));
        // "--relocated" marks a copy that was already moved and stops it from relocating again.
        Assert.False(UninstallPlanning.NeedsRelocation(["--uninstall", "--relocated"], inside, InstallDirectory));
        Assert.False(UninstallPlanning.NeedsRelocation(uninstall, null, InstallDirectory));
        Assert.False(UninstallPlanning.NeedsRelocation(uninstall, inside, null));
    }

    [Fact]
    public void Relocated_copy_gets_a_unique_exe_in_temp_and_its_arguments_carry_the_pid_to_wait_for()
    {
        var id = Guid.NewGuid();
        var temp = Path.GetTempPath();

        // The GUID appears in its "N" form, which is 32 hex digits without hyphens, so each run
        // gets its own file name.
        var copy = UninstallPlanning.RelocatedCopyPath(temp, "XRechnungPdfEmbedder.exe", id);
        var arguments = UninstallPlanning.RelocatedArguments(["--uninstall", "--quiet"], 4711).ToList();

        Assert.Equal(temp, Path.GetDirectoryName(copy) + Path.DirectorySeparatorChar);
        Assert.EndsWith(".exe", copy);
        Assert.Contains(id.ToString("N"), copy);
        Assert.NotEqual(copy, UninstallPlanning.RelocatedCopyPath(temp, "XRechnungPdfEmbedder.exe", Guid.NewGuid()));
        // The original arguments stay first and in order, followed by "--relocated". The entries
        // after that carry the process id that WaitPid reads back.
        Assert.Equal(["--uninstall", "--quiet", "--relocated"], arguments.Take(3));
        Assert.Equal(4711, UninstallPlanning.WaitPid(arguments));
        // The generated arguments themselves prevent a second relocation.
        Assert.False(UninstallPlanning.NeedsRelocation(arguments, Path.Combine(InstallDirectory, "a.exe"), InstallDirectory));
        // WaitPid returns null when the flag is missing, when its value is not a number, or when
        // no value follows it.
        Assert.Null(UninstallPlanning.WaitPid(["--uninstall"]));
        Assert.Null(UninstallPlanning.WaitPid(["--wait-pid", "abc"]));
        Assert.Null(UninstallPlanning.WaitPid(["--wait-pid"]));
    }

    [Fact]
    public void Removal_deletes_user_data_only_after_the_program_is_gone_and_reports_a_data_failure()
    {
        var dataRemoved = 0;
        var failed = new UninstallOutcome(false, "noch geöffnet", true);

        // A failed program removal is returned as the same object, and the data callback does not
        // run. dataRemoved therefore ends at 1, from the withData call alone.
        var programFailure = UninstallPlanning.Execute(() => failed, () => dataRemoved++, "Programm", "Einstellungen");
        // A null data action means user data is kept, and the result is still a success.
        var keepData = UninstallPlanning.Execute(() => null, null, "Programm", "Einstellungen");
        var withData = UninstallPlanning.Execute(() => null, () => dataRemoved++, "Programm", "Einstellungen");
        // An exception from data removal becomes a failed, non-retryable outcome whose message
        // carries the exception text.
        var dataFailure = UninstallPlanning.Execute(() => null, () => throw new UnauthorizedAccessException("gesperrt"), "Programm", "Einstellungen");

        Assert.Same(failed, programFailure);
        Assert.Equal(1, dataRemoved);
        Assert.True(keepData.Success && withData.Success);
        Assert.Contains("Einstellungen", withData.Message);
        Assert.Equal((false, false), (dataFailure.Success, dataFailure.CanRetry));
        Assert.Contains("gesperrt", dataFailure.Message);
        Assert.Contains("Programm", UninstallPlanning.StillRunningMessage("Programm"));
        Assert.Contains("C:\\x.exe", UninstallPlanning.FileLockedMessage("Programm", "C:\\x.exe"));
    }

    [Fact]
    public void Setup_result_round_trips_and_a_missing_or_broken_file_reads_as_null()
    {
        using var folder = new TestFolder();
        var path = folder.File("ergebnis.json");

        new SetupResult(true, "OK", @"C:\Programme\x.exe").Write(path);
        // The outcomes compare by record equality, with and without the third value.
        Assert.Equal(new SetupResult(true, "OK", @"C:\Programme\x.exe"), SetupResult.TryRead(path));
        new SetupResult(false, "Zugriff verweigert").Write(path);
        Assert.Equal(new SetupResult(false, "Zugriff verweigert"), SetupResult.TryRead(path));

        Assert.Null(SetupResult.TryRead(folder.File("fehlt.json")));
        // Truncated JSON and JSON with only "Success" both read as null rather than throwing.
        File.WriteAllText(path, "{ \"Success\": tr");
        Assert.Null(SetupResult.TryRead(path));
        File.WriteAllText(path, "{ \"Success\": true }");
        Assert.Null(SetupResult.TryRead(path));
    }

    [Theory]
    [InlineData("--quiet", "--quiet")]
    [InlineData(@"C:\Program Files\X", "\"C:\\Program Files\\X\"")]
    [InlineData("a\"b", "\"a\\\"b\"")]
    public void Command_line_arguments_are_quoted_only_when_needed(string argument, string quoted)
    {
        // Plain arguments pass through unchanged, spaces cause wrapping in quotes, and inner
        // quotes are escaped with a backslash.
        Assert.Equal(quoted, InstallEngine.Quote(argument));
    }
}
