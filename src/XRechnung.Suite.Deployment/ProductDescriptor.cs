using System.IO;
using System.Reflection;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Describes the shipped product for the setup (display name, publisher, executable, legal texts).
/// Passed in explicitly by the entry application so the shared setup needs no hardcoded product.
/// </summary>
public sealed record ProductDescriptor
{
    /// <summary>Product display name, for example "XRechnung-Rechnungseditor" (also the install folder name).</summary>
    public required string DisplayName { get; init; }

    /// <summary>Short product description.</summary>
    public required string Description { get; init; }

    /// <summary>Publisher name as it appears in Programs and Features.</summary>
    public required string Publisher { get; init; }

    /// <summary>Main executable file name copied into the install directory and used for shortcuts.</summary>
    public required string ExecutableName { get; init; }

    /// <summary>
    /// Unique key name under the uninstall registry hive. Bound to the application, not to the
    /// (renamable) display name, so renaming the product does not orphan the installation.
    /// </summary>
    public required string UninstallKeyName { get; init; }

    /// <summary>
    /// LocalApplicationData-relative folder holding the application's user data.
    /// Removed only when the user explicitly asks to delete settings and data on uninstall.
    /// </summary>
    public required string UserDataDirectory { get; init; }

    /// <summary>Pack URI of the application icon used by the setup UI (e.g. "/XRechnungSuite.DesignSystem;component/Assets/AppIcon.png").</summary>
    public required string IconPackUri { get; init; }

    /// <summary>What <see cref="UserDataDirectory"/> contains, shown on the removal screen.</summary>
    public string UserDataDescription { get; init; } = "Einstellungen und Anwendungsdaten";

    /// <summary>
    /// Additional warning shown only when the removal checkbox is selected, e.g. that
    /// synchronized settings are deleted on every synchronized device.
    /// </summary>
    public string? UserDataWarning { get; init; }

    /// <summary>Note under the uninstall confirmation button stating what is kept.</summary>
    public string UninstallKeepsNote { get; init; } = "Von Ihnen erstellte Dateien bleiben unverändert.";

    /// <summary>
    /// Terms of use that must be accepted before installation.
    /// Null when no additional agreement applies.
    /// </summary>
    public TermsOfUse? Terms { get; init; }

    /// <summary>
    /// Note the setup shows after a first-time installation, e.g. a reminder to read the user guide.
    /// Null when no extra note applies.
    /// </summary>
    public CompletionNote? FirstInstallNote { get; init; }

    /// <summary>
    /// A prerequisite the setup installs before the product itself.
    /// The function performs the installation and returns null on success or a
    /// user-facing error message on failure; null itself means no prerequisite applies.
    /// </summary>
    public Func<string?>? InstallPrerequisite { get; init; }

    /// <summary>
    /// Version of the shipped product; defaults to the entry assembly's informational version
    /// (with its "+…" suffix dropped), otherwise its three-part assembly version.
    /// </summary>
    public string Version { get; init; } = GetVersion();

    /// <summary>Install folder name: the product's display name.</summary>
    public string InstallFolderName => DisplayName;

    public static string GetVersion()
    {
        // Falls back to this library's own assembly when the process has no managed entry
        // assembly.
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(ProductDescriptor).Assembly;
        var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf("+", StringComparison.Ordinal);
            // The "> 0" test keeps a value that starts with "+" whole, so the result is never
            // empty.
            return plus > 0 ? info[..plus] : info;
        }
        return assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// A per-user install lives in the user's profile under
    /// LocalApplicationData\Programs\&lt;DisplayName&gt;. Every other scope goes to Program
    /// Files\&lt;Publisher&gt;\&lt;DisplayName&gt;, so the publisher name becomes part of the
    /// machine-wide path.
    /// </summary>
    internal string InstallDirectory(InstallScope scope) => scope switch
    {
        InstallScope.User => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", InstallFolderName),
        _ => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Publisher, InstallFolderName),
    };
}
