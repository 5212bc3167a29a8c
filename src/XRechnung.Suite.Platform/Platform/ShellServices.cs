namespace XRechnung.Suite.Platform;

/// <summary>Öffnet Ordner und zeigt Dateien im Explorer.</summary>
public interface IShellService
{
    void OpenFolder(string folderPath);

    void ShowInExplorer(string filePath);
}

/// <summary>Zugriff auf die Zwischenablage.</summary>
public interface IClipboardService
{
    void SetText(string text);

    string? TryGetText();

    /// <summary>Kopierte Dateien; nie <c>null</c>.</summary>
    IReadOnlyList<string> TryGetFileDropList();
}

/// <summary>Farbschema der Oberfläche; der Name ist der Dateiname <c>Themes/&lt;Name&gt;.xaml</c>.</summary>
public enum AppTheme
{
    Light,
    Dark
}

/// <summary>Wechselt das Farbschema.</summary>
public interface IThemeService
{
    AppTheme Current { get; }

    event EventHandler ThemeChanged;

    void Apply(AppTheme theme);
}

/// <summary>Art einer Benachrichtigung.</summary>
public enum NotificationKind
{
    Info,
    Success,
    Warning,
    Error
}

/// <summary>Kurze Benachrichtigungen an den Anwender.</summary>
public interface INotificationService
{
    void Notify(string message, NotificationKind kind);
}

/// <summary>Nutzungsbedingungen zur Anzeige.</summary>
public sealed record TermsInfo(string Title, string Version, string Text);
