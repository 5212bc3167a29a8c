/*
 * Exposes license and trial state as bindable strings and flags. It also offers commands to import
 * a license file and to copy the installation ID. Most properties read live from LicenseService
 * and TrialService instead of caching, so RaiseAll re-announces all of them whenever either
 * service signals a change or an import finishes. Imports started from the file picker or from a
 * list of paths both run through ImportFromPath. It shows the result in a dialog and appends a
 * trial-ended note when a successful import happens while processing was not yet licensed.
 */
using XRechnung.Licensing.LicenseModels;
using XRechnung.Licensing.LicenseVerification;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.Suite.Mvvm;
using XRechnung.Suite.Platform;
using XRechnung.Suite.Presentation;
using IdSource = XRechnung.Licensing.InstallationIdentity.InstallationIdSource;

namespace XRechnung.PdfEmbedder.ViewModels;

/// <summary>License and trial state: what the status banner and the license screen show.</summary>
public sealed class LicenseViewModel : ObservableObject
{
	/// <summary>
	/// Pairs of display text and pattern, separated by "|".
	/// </summary>
	private const string LicenseFilter = "Lizenzdatei (*.xrpelic)|*.xrpelic|Alle Dateien (*.*)|*.*";

	private readonly LicenseService _license;
	private readonly TrialService _trial;
	private readonly IDialogService _dialogs;
	private readonly IFilePickerService _filePicker;
	private readonly IClipboardService _clipboard;
	private readonly INotificationService _notifications;

	public LicenseViewModel(LicenseService license, TrialService trial, IDialogService dialogs,
		IFilePickerService filePicker, IClipboardService clipboard, INotificationService notifications)
	{
		_license = license;
		_trial = trial;
		_dialogs = dialogs;
		_filePicker = filePicker;
		_clipboard = clipboard;
		_notifications = notifications;

		// The import command is enabled only while a product key is available. RaiseAll
		// re-evaluates this.
		ImportCommand = new RelayCommand(ImportFromPicker, () => IsProductKeyAvailable);
		// Only the first path is imported. A null or empty list does nothing.
		ImportFromPathCommand = new RelayCommand<IReadOnlyList<string>>(paths =>
		{
			if (paths is { Count: > 0 })
			{
				ImportFromPath(paths[0]);
			}
		});
		CopyInstallationIdCommand = new RelayCommand(CopyInstallationId);

		// A change in either service refreshes every binding.
		_license.StateChanged += (_, _) => RaiseAll();
		_trial.Changed += (_, _) => RaiseAll();
	}

	/// <summary>
	/// True for every state that does not allow processing, not only for the None status.
	/// </summary>
	public bool IsTrialVersion => !State.AllowsProcessing;

	public bool IsTrialAvailable => IsTrialVersion && _trial.IsAvailable;

	public string TrialTitle => _trial.IsAvailable ? $"Testversion – {_trial.RemainingText}" : "Testversion aufgebraucht";

	public string TrialMessage => _trial.IsAvailable
		? "Ohne Lizenz können Sie 3"
			+ " neue XRechnungen erstellen. Jede Seite der eingebetteten PDF-Dateien erhält dabei "
			+ "ein deutlich sichtbares Wasserzeichen „TESTVERSION“; Ihre Original-PDF-Dateien bleiben unverändert. "
			+ "Für die Vollversion importieren Sie bitte eine Lizenzdatei."
		: "Die 3 Erstellungen der Testversion sind verbraucht. "
			+ "Für weitere Erstellungen ist eine Lizenz erforderlich. "
			+ "Rechnungen können weiterhin geladen und geprüft werden.";

	public RelayCommand ImportCommand { get; }

	public RelayCommand<IReadOnlyList<string>> ImportFromPathCommand { get; }

	public RelayCommand CopyInstallationIdCommand { get; }

	public LicenseState State => _license.State;

	public LicenseStatus Status => State.Status;

	/// <summary>An available trial shows as trial; a used-up one follows the regular mapping.</summary>
	public StatusKind StatusKind => State.Status == LicenseStatus.None && _trial.IsAvailable
		? StatusKind.Trial
		: ToStatusKind(State.Status);

	public string Title => State.Title;

	public string Message => State.Message;

	/// <summary>One line for the sidebar and the status banner area.</summary>
	public string HeaderText => State.Status switch
	{
		LicenseStatus.Active => "Lizenz aktiv",
		LicenseStatus.Trial when State.DaysRemaining is { } days => $"Testlizenz · {Remaining(days)}",
		LicenseStatus.Trial => "Testlizenz",
		LicenseStatus.ExpiringSoon when State.DaysRemaining is { } days => $"Läuft bald ab · {Remaining(days)}",
		LicenseStatus.ExpiringSoon => "Lizenz läuft bald ab",
		LicenseStatus.Expired => "Lizenz abgelaufen",
		LicenseStatus.None => _trial.IsAvailable ? "Testversion · " + _trial.RemainingText : "Testversion aufgebraucht",
		LicenseStatus.NotYetValid => "Lizenz noch nicht gültig",
		LicenseStatus.ClockRollback => "Systemzeit prüfen",
		_ => "Lizenz ungültig",
	};

	public bool HasLicense => State.License is not null;

	public string Company => State.License?.Company ?? "–";

	/// <summary>
	/// Contact and customer number treat whitespace as absent, while Company only replaces null.
	/// </summary>
	public string Contact => string.IsNullOrWhiteSpace(State.License?.Contact) ? "–" : State.License!.Contact!;

	public string CustomerNumber => string.IsNullOrWhiteSpace(State.License?.CustomerNumber)
		? "–" : State.License!.CustomerNumber!;

	public string LicenseId => State.License?.LicenseId ?? "–";

	public string LicenseType => State.License is { } data ? LicenseTypes.DisplayName(data.LicenseType) : "–";

	public string IssuedAt => State.License is { } data ? LicenseEvaluator.Format(data.IssuedAt) : "–";

	/// <summary>
	/// Remaining days are appended only when they are known and zero or more, e.g. "(noch 5 Tage)".
	/// A license without an expiry date shows "unbefristet", and no license at all shows "–".
	/// </summary>
	public string ExpiresAt => State.License?.ExpiresAt is { } date
		? LicenseEvaluator.Format(date) + (State.DaysRemaining is { } days && days >= 0
			? " (" + Remaining(days) + ")" : string.Empty)
		: State.License is null ? "–" : "unbefristet";

	public string InstallationId => _license.InstallationId.Id;

	/// <summary>
	/// Any source other than MachineBound gets the randomly generated explanation.
	/// </summary>
	public string InstallationIdSource => _license.InstallationId.Source != IdSource.MachineBound
		? "Zufällig erzeugt und lokal gespeichert (die Windows-Rechnerkennung war nicht verfügbar)."
		: "Aus der Windows-Rechnerkennung abgeleitet – bleibt bei Neustarts, Updates und Neuinstallation "
			+ "der Anwendung gleich.";

	public bool IsProductKeyAvailable => _license.IsProductKeyAvailable;

	public string ProductKeyText => _license.ProductKey is { } key
		? $"Schlüssel-ID {key.Key.KeyId} ({key.Source})"
		: "Nicht vorhanden – diese Programmversion ist eine Vorlage ohne Herstellerschlüssel.";

	public string ProductKeyFingerprint => _license.ProductKey?.Key.Fingerprint ?? "–";

	/// <summary>Appended to the import message when a license is imported while the trial is in use.</summary>
	public const string TrialEndedNote = " Die Testversion ist beendet: Neue XRechnungen werden ab jetzt ohne Wasserzeichen "
		+ "erstellt. Mit der Testversion erstellte XRechnungen erstellen Sie bei Bedarf einfach neu.";

	/// <summary>Imports a license file and shows the result.</summary>
	public void ImportFromPath(string path)
	{
		// Captured before importing, because the import can change State. A successful import that
		// starts in trial state gets TrialEndedNote appended.
		bool trialTime = !State.AllowsProcessing;
		LicenseImportResult result = _license.Import(path);
		string message = result.Success && trialTime ? result.Message + TrialEndedNote : result.Message;
		// Success shows as information; any failure shows as a warning with the service's message.
		_dialogs.ShowMessage(result.Title, message,
			result.Success ? DialogKind.Information : DialogKind.Warning);
		// Refreshes every binding and the import command's enabled state once the import is done.
		RaiseAll();
	}

	private void ImportFromPicker()
	{
		// A null result imports nothing.
		string? path = _filePicker.OpenFile(new FilePickerOptions(
			Filter: LicenseFilter, Title: "Lizenzdatei importieren"));
		if (path is not null)
		{
			ImportFromPath(path);
		}
	}

	private void CopyInstallationId()
	{
		_clipboard.SetText(InstallationId);
		_notifications.Notify("Installations-ID in die Zwischenablage kopiert.", NotificationKind.Success);
	}

	/// <summary>
	/// A trial licence maps to the trial look and no licence (None) to a warning; StatusKind above
	/// overrides the latter while trial runs remain.
	/// </summary>
	public static StatusKind ToStatusKind(LicenseStatus status) => status switch
	{
		LicenseStatus.Active => StatusKind.Valid,
		LicenseStatus.Trial => StatusKind.Trial,
		LicenseStatus.None => StatusKind.Warning,
		LicenseStatus.ExpiringSoon => StatusKind.Warning,
		_ => StatusKind.Error,
	};

	/// <summary>
	/// For example, 0 gives "heute letzter Tag", 1 the singular form, and 5 gives "noch 5 Tage".
	/// </summary>
	private static string Remaining(int days) => days switch
	{
		0 => "heute letzter Tag",
		1 => "noch 1 Tag",
		_ => $"noch {days} Tage",
	};

	/// <summary>
	/// Every computed property that a view binds to must be named here, or it will not refresh
	/// after a license or trial change.
	/// </summary>
	private void RaiseAll()
	{
		OnPropertiesChanged(nameof(State), nameof(Status), nameof(StatusKind), nameof(Title), nameof(Message),
			nameof(HeaderText), nameof(HasLicense), nameof(IsTrialVersion), nameof(IsTrialAvailable),
			nameof(TrialTitle), nameof(TrialMessage),
			nameof(Company), nameof(Contact), nameof(CustomerNumber), nameof(LicenseId), nameof(LicenseType),
			nameof(IssuedAt), nameof(ExpiresAt), nameof(InstallationId), nameof(InstallationIdSource),
			nameof(IsProductKeyAvailable), nameof(ProductKeyText), nameof(ProductKeyFingerprint));
		// IsProductKeyAvailable can change with the license state, so the command's enabled state
		// is re-queried here.
		ImportCommand.NotifyCanExecuteChanged();
	}
}
