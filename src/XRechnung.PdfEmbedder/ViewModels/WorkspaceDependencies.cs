/*
 * Groups the services the embedder workspace needs into one object filled through an object
 * initializer. The compiler requires every property marked required to be set, and init-only
 * accessors keep them fixed afterwards. FileCommitter and ImportLicenseFile are optional and may
 * stay null.
 */
using System;
using XRechnung.Core.FileOperations;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Platform;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>
/// The services the embedder workspace is composed from.
/// </summary>
public sealed class WorkspaceDependencies
{
    public required IDialogService Dialogs { get; init; }
    public required IFilePickerService FilePicker { get; init; }
    public required IShellService Shell { get; init; }
    public required IClipboardService Clipboard { get; init; }
    public required INotificationService Notifications { get; init; }
    public required SettingsService Settings { get; init; }
    public required LicenseService License { get; init; }
    public required TrialService Trial { get; init; }
    public required HistoryRecorder History { get; init; }
    public required SourceDeletionService Deletion { get; init; }
    public required IAppLogger Logger { get; init; }
    /// <summary>
    /// Not marked required, so a workspace can be built without a committer; this property then
    /// stays null.
    /// </summary>
    public IFileCommitter? FileCommitter { get; init; }
    /// <summary>
    /// Optional callback that takes a string, left null unless the composer supplies one.
    /// </summary>
    public Action<string>? ImportLicenseFile { get; init; }
}
