using System.Globalization;
using System.IO;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Result of one removal attempt. <paramref name="CanRetry"/> decides whether the window offers
/// "Erneut versuchen" or only "Schließen".
/// </summary>
public sealed record UninstallOutcome(bool Success, string Message, bool CanRetry);

/// <summary>
/// The decisions of the removal that need no Windows: whether the running executable must move to
/// a temporary copy, the copy's path and arguments, the order of the removal steps and the texts.
/// </summary>
public static class UninstallPlanning
{
    private const string RelocatedArgument = "--relocated";
    private const string WaitPidArgument = "--wait-pid";

    /// <summary>
    /// True when the running executable lies inside the install directory and this is not already
    /// a relocated copy; false when either path is unknown.
    /// </summary>
    public static bool NeedsRelocation(IReadOnlyList<string> args, string? processPath, string? installDirectory)
    {
        if (processPath is null || installDirectory is null || args.Contains(RelocatedArgument))
        {
            return false;
        }

        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(processPath).StartsWith(directory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A unique file directly in <paramref name="tempDirectory"/>, e.g. <c>Programm-&lt;guid&gt;.exe</c>.</summary>
    public static string RelocatedCopyPath(string tempDirectory, string executableName, Guid id) =>
        Path.Combine(tempDirectory, $"{Path.GetFileNameWithoutExtension(executableName)}-{id:N}{Path.GetExtension(executableName)}");

    /// <summary>The original arguments plus the marker of the copy and the process id it waits for.</summary>
    public static IEnumerable<string> RelocatedArguments(IReadOnlyList<string> args, int originalProcessId) =>
        [.. args, RelocatedArgument, WaitPidArgument, originalProcessId.ToString(CultureInfo.InvariantCulture)];

    /// <summary>The process id to wait for, or null without a (numeric) wait argument.</summary>
    public static int? WaitPid(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (args[i] == WaitPidArgument)
            {
                return int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Removes the program, then – only if that succeeded and it was asked for – the user data.
    /// A failure to remove the user data is reported and cannot be retried, since a second run
    /// would find no installation.
    /// </summary>
    public static UninstallOutcome Execute(Func<UninstallOutcome?> removeProgram, Action? removeUserData, string displayName, string userDataDescription)
    {
        if (removeProgram() is { } failure)
        {
            return failure;
        }

        if (removeUserData is null)
        {
            return new UninstallOutcome(true, $"{displayName} wurde von diesem Computer entfernt.", false);
        }

        try
        {
            removeUserData();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new UninstallOutcome(false,
                $"{displayName} wurde entfernt, die {userDataDescription} konnten aber nicht vollständig gelöscht werden: {ex.Message}", false);
        }

        return new UninstallOutcome(true, $"{displayName} und die {userDataDescription} wurden von diesem Computer entfernt.", false);
    }

    public static string StillRunningMessage(string displayName) =>
        $"{displayName} ist noch geöffnet. Bitte schließen Sie das Programm – auch in anderen angemeldeten Windows-Sitzungen – und versuchen Sie es erneut.";

    public static string FileLockedMessage(string displayName, string path) =>
        $"Die Datei „{path}“ wird noch verwendet und konnte nicht entfernt werden. Bitte schließen Sie {displayName} und versuchen Sie es erneut.";
}
