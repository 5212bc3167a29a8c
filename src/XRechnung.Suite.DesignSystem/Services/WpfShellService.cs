/*
 * Opens Windows Explorer on a folder, or with a file selected, after checking that the path
 * exists. A missing path throws DirectoryNotFoundException or FileNotFoundException instead of
 * launching Explorer.
 */
using System.Diagnostics;
using System.IO;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.DesignSystem.Services;

/// <summary>
/// Konkrete <see cref="IShellService"/>-Implementierung für die
/// WPF-Shell: überprüft Pfade per System.IO und öffnet den Windows-Explorer.
/// </summary>
public sealed class WpfShellService : IShellService
{
    public void OpenFolder(string folderPath)
    {
        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException(folderPath);
        }
        // The path is quoted so that spaces in it keep it a single argument.
        StartExplorer($"\"{folderPath}\"");
    }

    public void ShowInExplorer(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Die Datei wurde nicht gefunden.", filePath);
        }
        // The /select, switch opens the containing folder with the file highlighted.
        StartExplorer($"/select,\"{filePath}\"");
    }

    private static void StartExplorer(string arguments)
    {
        // Explorer is started by its full path under the Windows folder, without shell execution.
        // The process handle is released at once, without waiting for Explorer.
        var startInfo = new ProcessStartInfo(
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "explorer.exe"),
            arguments)
        {
            UseShellExecute = false
        };
        Process.Start(startInfo)?.Dispose();
    }
}
