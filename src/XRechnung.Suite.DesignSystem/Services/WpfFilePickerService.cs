/*
 * Shows the standard open, save and folder dialogs, configured from FilePickerOptions, and returns
 * the chosen path or paths. Each dialog is owned by WpfDialogService.ActiveWindow when one is
 * visible. An initial directory is used only if it names an existing folder. Cancelling yields
 * null for single results and an empty array for OpenFiles.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.DesignSystem.Services;

/// <summary>
/// Konkrete <see cref="IFilePickerService"/>-Implementierung für die
/// WPF-Shell: <see cref="OpenFileDialog"/>, <see cref="SaveFileDialog"/> und
/// <see cref="OpenFolderDialog"/>.
/// </summary>
public sealed class WpfFilePickerService : IFilePickerService
{
    public string OpenFile(FilePickerOptions options)
    {
        // CheckFileExists rejects typed names of files that do not exist, and DereferenceLinks
        // returns the target of a chosen shortcut rather than the shortcut file itself.
        var dialog = new OpenFileDialog
        {
            Title = options.Title,
            Filter = options.Filter,
            Multiselect = false,
            CheckFileExists = true,
            DereferenceLinks = true
        };
        ApplyInitialDirectory(dialog, options.InitialDirectory);
        return Show(dialog) ? dialog.FileName : null;
    }

    public IReadOnlyList<string> OpenFiles(FilePickerOptions options)
    {
        var dialog = new OpenFileDialog
        {
            Title = options.Title,
            Filter = options.Filter,
            Multiselect = true,
            CheckFileExists = true,
            DereferenceLinks = true
        };
        ApplyInitialDirectory(dialog, options.InitialDirectory);
        return Show(dialog) ? dialog.FileNames : System.Array.Empty<string>();
    }

    public string SaveFile(FilePickerOptions options)
    {
        // Null defaults become empty strings. With AddExtension, the default extension is appended
        // when the user types a name without one, and OverwritePrompt asks before an existing file
        // is replaced.
        var dialog = new SaveFileDialog
        {
            Title = options.Title,
            Filter = options.Filter,
            FileName = options.DefaultFileName ?? string.Empty,
            DefaultExt = options.DefaultExtension ?? string.Empty,
            AddExtension = true,
            OverwritePrompt = true
        };
        ApplyInitialDirectory(dialog, options.InitialDirectory);
        return Show(dialog) ? dialog.FileName : null;
    }

    public string PickFolder(string title, string initialDirectory)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // This is the same existence check as ApplyInitialDirectory, done inline for the folder
        // dialog.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }
        return Show(dialog) ? dialog.FolderName : null;
    }

    private static bool Show(CommonDialog dialog)
    {
        var owner = WpfDialogService.ActiveWindow();
        // ShowDialog returns a nullable bool, and only an explicit true counts as confirmation, so
        // closing or cancelling gives false.
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true;
    }

    private static void ApplyInitialDirectory(FileDialog dialog, string directory)
    {
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            dialog.InitialDirectory = directory;
        }
    }
}
