using System.Linq;
using System.Windows;
using System.Windows.Controls;
using XRechnung.Suite.DesignSystem.Dialogs;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.DesignSystem.Services;

/// <summary>
/// Konkrete <see cref="IDialogService"/>-Implementierung für die WPF-Shell:
/// modale Dialoge (DialogWindow), zentriert auf dem aktiven Fenster.
/// </summary>
public sealed class WpfDialogService : IDialogService
{
    public DialogResponse Show(DialogRequest request)
    {
        var window = new DialogWindow(request);
        var owner = ActiveWindow();
        // With an owner, the XAML's CenterOwner placement applies. Without one, CenterScreen is
        // set, since CenterOwner needs an owner.
        if (owner is not null)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
        // Response is never null here, because the dialog seeds it with the cancel value before it
        // is shown.
        return window.Response;
    }

    /// <summary>
    /// Fenster, auf das Dialoge zentriert und als Eigentümer gelegt werden –
    /// das aktive sichtbare Fenster, ersatzweise das sichtbare Hauptfenster.
    /// </summary>
    internal static Window ActiveWindow()
    {
        var app = Application.Current;
        Window active = app is null
            ? null
            : app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        active ??= app?.MainWindow;
        // A hidden main window is not returned. Callers then show their dialog without an owner.
        return active is { IsVisible: true } ? active : null;
    }
}
