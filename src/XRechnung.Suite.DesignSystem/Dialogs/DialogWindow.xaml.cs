/*
 * Builds a modal dialog from a DialogRequest. The constructor fills in the title, message,
 * optional item list, confirmation checkbox and details expander, takes icon and colours from the
 * request kind and creates the buttons. Response starts as the cancel value and is replaced when a
 * button or the close control is clicked; WpfDialogService reads it after ShowDialog returns. A
 * button click sets DialogResult, which closes the modal window, and every response records
 * whether the confirmation checkbox was ticked. When the request demands it, the primary button
 * stays disabled until that checkbox is checked.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using XRechnung.Suite.Platform;

namespace XRechnung.Suite.DesignSystem.Dialogs;

/// <summary>
/// Generischer Modaldialog. Führt eine abstrakte
/// <see cref="DialogRequest"/> aus, setzt <see cref="Response"/> und schließt
/// – <see cref="Services.WpfDialogService"/> arbeitet damit als IDialogService.
/// </summary>
public partial class DialogWindow : Window
{
    private readonly DialogRequest _request;
    private Button _primaryButton;

    public DialogWindow(DialogRequest request)
    {
        _request = request;
        InitializeComponent();

        // Fenstertitel aus der Anfrage; die Kopfzeile zeigt den Titel des Hauptfensters.
        Title = request.Title;
        // The caption falls back to an empty string when there is no running application or main
        // window.
        CaptionText.Text = Application.Current?.MainWindow?.Title ?? string.Empty;
        TitleText.Text = request.Title;
        MessageText.Text = request.Message;
        MessageText.Visibility = string.IsNullOrWhiteSpace(request.Message)
            ? Visibility.Collapsed : Visibility.Visible;

        if (request.Items.Count > 0)
        {
            ItemsList.ItemsSource = request.Items;
            ItemsList.Visibility = Visibility.Visible;
        }

        if (!string.IsNullOrWhiteSpace(request.CheckboxText))
        {
            ConfirmText.Text = request.CheckboxText;
            ConfirmCheckBox.Visibility = Visibility.Visible;
        }

        if (!string.IsNullOrWhiteSpace(request.Details))
        {
            DetailsText.Text = request.Details;
            DetailsExpander.Visibility = Visibility.Visible;
        }

        // These calls come after InitializeComponent because they set named elements. BuildButtons
        // also reads ConfirmCheckBox through UpdatePrimaryEnabled.
        ApplyKind(request.Kind);
        BuildButtons();

        // Fallback (Schließen ohne Button): Wert des Cancel-Buttons.
        Response = new DialogResponse(CancelValue(), false);

        // Focus is deferred until Loaded. Without a primary button, the first button in the panel,
        // the leftmost, gets focus.
        Loaded += (_, _) =>
        {
            // Fokus auf den Primärbutton – Enter bestätigt ohne Mausbewegung.
            var focusTarget = _primaryButton
                ?? ButtonsPanel.Children.OfType<Button>().FirstOrDefault();
            focusTarget?.Focus();
        };
    }

    public DialogResponse Response { get; private set; }

    private void ApplyKind(DialogKind kind)
    {
        // Each kind maps to an icon glyph plus a foreground and a badge brush key, and unknown
        // kinds use the Info brushes. SetResourceReference keeps these lookups dynamic, so a later
        // theme change recolours an open dialog.
        var (glyph, foreground, badge) = kind switch
        {
            DialogKind.Success     => ("\uE930", "Brush.Success", "Brush.Success.Soft"),
            DialogKind.Warning     => ("\uE7BA", "Brush.Warning", "Brush.Warning.Soft"),
            DialogKind.Error       => ("\uE783", "Brush.Error",   "Brush.Error.Soft"),
            DialogKind.Destructive => ("\uE74D", "Brush.Error",   "Brush.Error.Soft"),
            DialogKind.Secure      => ("\uE946", "Brush.Accent.Text", "Brush.Accent.Soft"),
            _                      => ("\uE946", "Brush.Info",    "Brush.Info.Soft")
        };
        IconGlyph.Text = glyph;
        IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, foreground);
        IconBadge.SetResourceReference(Border.BackgroundProperty, badge);
    }

    private void BuildButtons()
    {
        // A request without buttons gets a single OK button with value "ok". CancelValue still
        // reads the request's empty list and so returns "cancel". The OrderBy below is stable:
        // non-primary buttons keep their order and primary ones move to the end, so Save
        // (primary), Discard, Cancel are shown as Discard, Cancel, Save.
        var definitions = _request.Buttons.Count > 0
            ? _request.Buttons
            : new[] { new DialogButton("OK", "ok", true, false, true) };

        // Primärbutton zuletzt (rechts), sonst in gelieferter Reihenfolge.
        foreach (var definition in definitions.OrderBy(b => b.IsPrimary ? 1 : 0))
        {
            var button = new Button
            {
                Content = definition.Text,
                MinWidth = 110,
                Margin = new Thickness(8, 0, 0, 0),
                IsCancel = definition.IsCancel,
                IsDefault = definition.IsPrimary,
                Tag = definition.Value,
            };

            // Only a primary button can get the Button.Danger style. A non-primary danger button
            // keeps the secondary style and only gets the error brush as its foreground below.
            var styleKey = definition.IsDanger && definition.IsPrimary
                ? "Button.Danger"
                : definition.IsPrimary ? "Button.Primary" : "Button.Secondary";
            button.SetResourceReference(StyleProperty, styleKey);

            button.Click += (_, _) =>
            {
                // Each handler captures its own definition, so a button reports its own value
                // together with the checkbox state at the moment of the click.
                Response = new DialogResponse(definition.Value, ConfirmCheckBox.IsChecked == true);
                DialogResult = true;
            };

            if (definition.IsDanger && !definition.IsPrimary)
            {
                button.SetResourceReference(ForegroundProperty, "Brush.Error");
            }

            if (definition.IsPrimary)
            {
                // If several definitions are primary, the last one is used for focus and for
                // checkbox gating.
                _primaryButton = button;
            }
            ButtonsPanel.Children.Add(button);
        }

        // This runs once after building, so a required but unchecked checkbox disables the primary
        // button from the start.
        UpdatePrimaryEnabled();
    }

    /// <summary>
    /// Returns the value of the first button the request marks as cancel, or "cancel" when none is
    /// marked.
    /// </summary>
    private string CancelValue()
        => _request.Buttons.FirstOrDefault(b => b.IsCancel)?.Value ?? "cancel";

    private void OnCheckboxChanged(object sender, RoutedEventArgs e) => UpdatePrimaryEnabled();

    private void UpdatePrimaryEnabled()
    {
        if (_primaryButton is not null && _request.CheckboxRequiredForPrimary)
        {
            _primaryButton.IsEnabled = ConfirmCheckBox.IsChecked == true;
        }
    }

    /// <summary>
    /// Closing through this handler reports the cancel value and, unlike the constructor fallback,
    /// includes the current checkbox state.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Response = new DialogResponse(CancelValue(), ConfirmCheckBox.IsChecked == true);
        Close();
    }
}
