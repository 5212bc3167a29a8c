using System;
using System.Windows;
using XRechnung.Suite.DesignSystem.Behaviors;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.DesignSystem;

/// <summary>
/// Wechselt das aktive Farb-Theme zur Laufzeit: tauscht das Theme-Dictionary
/// aus, passt die Fensterrahmen aller offenen Fenster an und meldet den
/// Wechsel per <see cref="ThemeChanged"/>.
/// </summary>
public sealed class ThemeManager : IThemeService
{
    // Marker-Key, über den die Theme-Dictionary zwischen den MergedDictionaries gefunden wird.
    private const string ThemeMarkerKey = "Theme.Name";

    public static ThemeManager Instance { get; } = new();

    public AppTheme Current { get; private set; }

    public event EventHandler ThemeChanged;

    /// <summary>
    /// Absolute URI eines Theme-Dictionary.  Jedes Theme liegt in einer eigenen
    /// Datei <c>Themes/&lt;Name&gt;.xaml</c>.
    /// </summary>
    public static Uri ThemeUri(AppTheme theme)
        => new Uri($"pack://application:,,,/XRechnungSuite.DesignSystem;component/Themes/{theme}.xaml", UriKind.Absolute);

    /// <summary>
    /// Ersetzt das vorhandene Theme-Dictionary (erkannt am Marker-Key) an seiner
    /// Position in den MergedDictionaries; fehlt es, wird das neue vorne eingefügt.
    /// Ohne laufende Anwendung wird nur <see cref="Current"/> gesetzt.
    /// </summary>
    public void Apply(AppTheme theme)
    {
        var app = Application.Current;
        // Without an Application there are no resources to swap, so only Current is recorded and
        // ThemeChanged is not raised.
        if (app is null)
        {
            Current = theme;
            return;
        }

        var merged = app.Resources.MergedDictionaries;
        // Setting Source loads the theme file here. A missing Themes/<theme>.xaml throws before
        // the merged list or Current has changed.
        var newDictionary = new ResourceDictionary { Source = ThemeUri(theme) };

        int existingIndex = -1;
        for (int i = 0; i < merged.Count; i++)
        {
            // Only the first dictionary carrying the marker key counts as the theme dictionary.
            // Any later one is left untouched.
            if (merged[i].Contains(ThemeMarkerKey))
            {
                existingIndex = i;
                break;
            }
        }

        if (existingIndex >= 0)
        {
            // In-place-Tausch an derselben Position statt Entfernen und Neueinfügen.
            merged[existingIndex] = newDictionary;
        }
        else
        {
            // Defensiv: kein Theme-Dictionary gefunden -> vorne einfügen.
            merged.Insert(0, newDictionary);
        }

        // Current is set after the swap, so the chrome update and ThemeChanged handlers see the
        // new theme with its resources already merged.
        Current = theme;

        // 1) Fensterrahmen aller offenen Fenster an das Theme anpassen.
        foreach (Window window in app.Windows)
        {
            ChromeHelper.ApplyTheme(window, theme);
        }

        // 2) Abonnenten über den Wechsel informieren.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }
}
