using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Deinstallationsfenster mit Bestätigung, optionaler Entfernung der Benutzerdaten und Ergebnisanzeige.
/// </summary>
/// <remarks>
/// <para><b>Ablauf:</b> Bestätigen → Optionsbereich sperren → Fortschrittsanzeige → Ergebnisanzeige:
/// Erfolg mit Schließen-Schaltfläche, oder Fehlschlag mit „Erneut versuchen“, sofern wiederholbar.</para>
/// <para><b>Threading:</b> die Deinstallation wird abgewartet und kehrt per <c>ConfigureAwait(true)</c>
/// auf den UI-Thread zurück; alle UI-Berührungen erfolgen dort.</para>
/// </remarks>
public partial class UninstallWindow : Window
{
    private readonly Func<bool, Task<UninstallOutcome>> _uninstall;

    /// <param name="product">Produktmetadaten (siehe <see cref="ProductDescriptor"/>).</param>
    /// <param name="uninstall">
    /// Führt die Deinstallation aus; das Argument gibt an, ob auch die Benutzerdaten entfernt werden.
    /// </param>
    public UninstallWindow(ProductDescriptor product, Func<bool, Task<UninstallOutcome>> uninstall)
    {
        _uninstall = uninstall;
        InitializeComponent();

        Title = product.DisplayName + " deinstallieren";
        TitleText.Text = product.DisplayName + " deinstallieren";
        ConfirmText.Text =
            $"Möchten Sie {product.DisplayName} (Version {product.Version}) von diesem Computer entfernen? " +
            $"Programmdateien, Verknüpfungen und der Eintrag unter „Apps und Features“ werden entfernt. {product.UninstallKeepsNote}";
        RemoveDataText.Text = "Auch " + product.UserDataDescription + " entfernen";

        // Die Datenwarnung ist nur sichtbar, solange das Häkchen gesetzt ist.
        if (product.UserDataWarning is { } warning)
        {
            DataWarningBar.Message = warning;
            // The handlers are attached only when a warning exists, so without one the bar stays
            // collapsed whatever the tick.
            RemoveDataCheckBox.Checked += (_, _) => DataWarningBar.Visibility = Visibility.Visible;
            RemoveDataCheckBox.Unchecked += (_, _) => DataWarningBar.Visibility = Visibility.Collapsed;
        }

        // Das Symbol kommt aus der dem Produkt gehörenden Ressource; ohne sie entfällt es nur,
        // der Rest des Fensters bleibt benutzbar.
        try
        {
            // IconPackUri must be absolute; a relative string throws UriFormatException and the
            // icon is hidden.
            ProductIcon.Source = new BitmapImage(new Uri(product.IconPackUri, UriKind.Absolute));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UriFormatException or NotSupportedException)
        {
            ProductIcon.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        // Locking the options and both buttons before the await stops Enter (IsDefault) from
        // starting a second run and Escape (IsCancel) from closing the window mid-uninstall.
        ConfirmPanel.IsEnabled = false;
        UninstallButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        // Hides the result of an earlier failed attempt when retrying.
        ResultBar.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;

        UninstallOutcome outcome;
        try
        {
            // IsChecked is nullable, so only an explicit tick removes user data and null counts as
            // keeping it.
            outcome = await _uninstall(RemoveDataCheckBox.IsChecked == true).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            outcome = new UninstallOutcome(false, "Die Deinstallation ist fehlgeschlagen: " + ex.Message, CanRetry: true);
        }

        ProgressPanel.Visibility = Visibility.Collapsed;
        ResultBar.Visibility = Visibility.Visible;
        ResultBar.Status = outcome.Success
            ? Presentation.StatusKind.Success
            : Presentation.StatusKind.Error;
        ResultBar.Title = outcome.Success ? "Deinstallation abgeschlossen" : "Deinstallation nicht abgeschlossen";
        ResultBar.Message = outcome.Message;

        if (!outcome.Success && outcome.CanRetry)
        {
            // Optionsbereich und Aktionsleiste werden wieder freigegeben; „Erneut versuchen“
            // startet die Deinstallation mit der aktuellen Auswahl erneut.
            ConfirmPanel.IsEnabled = true;
            UninstallButton.Content = "Erneut versuchen";
            UninstallButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            UninstallButton.Focus();
        }
        else
        {
            // After success or a non-retryable failure the window can only be closed, and Close
            // shares the Cancel handler.
            UninstallButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Visible;
            CloseButton.Focus();
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
