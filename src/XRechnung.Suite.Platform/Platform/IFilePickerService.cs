namespace XRechnung.Suite.Platform;

/// <summary>Datei- und Ordnerauswahl; Abbrechen ergibt <c>null</c> bzw. eine leere Liste.</summary>
public interface IFilePickerService
{
    string? OpenFile(FilePickerOptions options);

    IReadOnlyList<string> OpenFiles(FilePickerOptions options);

    string? SaveFile(FilePickerOptions options);

    string? PickFolder(string title, string? initialDirectory);
}

/// <summary>Angaben für einen Dateiauswahldialog; <see cref="Filter"/> im Format „Beschreibung|*.ext“.</summary>
public sealed record FilePickerOptions(string Title, string Filter, string? InitialDirectory = null, string? DefaultFileName = null, string? DefaultExtension = null);
