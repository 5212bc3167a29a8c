/*
 * Groups the dialog, file, shell, clipboard and theme services, the settings, license, trial,
 * history and deletion services, the clock, logger and data paths, plus version and vendor
 * strings, into one init-only object that ViewModels receive. Every member except Terms and
 * FileCommitter is marked required, so an object initializer that leaves any of them out does not
 * compile.
 */
using XRechnung.Core.FileOperations;
using XRechnung.PdfEmbedder.History;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.PdfEmbedder.Processing;
using XRechnung.PdfEmbedder.Settings;
using XRechnung.Suite.Logging;
using XRechnung.Suite.Platform;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>Everything the ViewModels need, injected as one set.</summary>
public sealed class AppServices
{
	public required IDialogService Dialogs { get; init; }

	public required IFilePickerService FilePicker { get; init; }

	public required IShellService Shell { get; init; }

	public required IClipboardService Clipboard { get; init; }

	public required IThemeService Theme { get; init; }

	public required SettingsService Settings { get; init; }

	public required LicenseService License { get; init; }

	public required TrialService Trial { get; init; }

	public required HistoryRecorder History { get; init; }

	public required SourceDeletionService Deletion { get; init; }

	public required IClock Clock { get; init; }

	public required IAppLogger Logger { get; init; }

	public required AppDataPaths Paths { get; init; }

	/// <summary>The application version.</summary>
	public required string AppVersion { get; init; }

	/// <summary>The vendor name.</summary>
	public required string Vendor { get; init; }

	/// <summary>
	/// Optional: stays null unless the initializer sets it, so readers must handle its absence.
	/// </summary>
	public TermsInfo? Terms { get; init; }

	/// <summary>
	/// Optional like Terms; null when no committer was supplied.
	/// </summary>
	public IFileCommitter? FileCommitter { get; init; }
}
