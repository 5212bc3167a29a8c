using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace XRechnung.Suite.Deployment;

/// <summary>Writes a Windows shortcut (<c>.lnk</c>) through the shell's IShellLink and IPersistFile.</summary>
public static class ShellLink
{
    /// <summary>
    /// CLSID of the shell's ShellLink object, whose instance implements both IShellLinkW and
    /// IPersistFile.
    /// </summary>
    private static readonly Guid ShellLinkClass = new("00021401-0000-0000-C000-000000000046");

    /// <summary>Creates or overwrites the shortcut; failures become an <see cref="InstallException"/>.</summary>
    public static void Create(string shortcutPath, string targetPath, string description)
    {
        object? link = null;
        try
        {
            // The shortcut's folder may not exist yet; CreateDirectory does nothing when it
            // already does.
            Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
            link = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLinkClass, throwOnError: true)!)!;
            var shellLink = (IShellLinkW)link;
            shellLink.SetPath(targetPath);
            // The target's own folder becomes the working directory, so relative paths the program
            // opens resolve next to it.
            shellLink.SetWorkingDirectory(Path.GetDirectoryName(targetPath)!);
            shellLink.SetDescription(description);
            // Index 0 takes the first icon embedded in the target file.
            shellLink.SetIconLocation(targetPath, 0);
            ((IPersistFile)link).Save(shortcutPath, true);
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException)
        {
            throw new InstallException($"Die Verknüpfung „{Path.GetFileName(shortcutPath)}“ konnte nicht angelegt werden: {ex.Message}", ex);
        }
        finally
        {
            // Releases the COM object at once rather than at finalization. The OS check satisfies
            // the platform analyzer, since the call is Windows-only.
            if (link is not null && OperatingSystem.IsWindows())
            {
                Marshal.ReleaseComObject(link);
            }
        }
    }

    /// <summary>IShellLinkW in its vtable order (only the setters are called).</summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        /// <summary>
        /// COM calls go by vtable slot, not by name, so removing or reordering any member makes a
        /// call hit the wrong native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int length, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int length);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int length);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int length);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int length, out int iconIndex);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(IntPtr window, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
