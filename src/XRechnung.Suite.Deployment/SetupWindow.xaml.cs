using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace XRechnung.Suite.Deployment;

/// <summary>
/// Der Einrichtungsassistent. Schließen beendet die Anwendung mit Exit-Code 0 nach erfolgreicher
/// Installation, sonst mit 1.
/// </summary>
public partial class SetupWindow : Window
{
    private readonly SetupViewModel _viewModel;

    public SetupWindow(SetupViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        Title = viewModel.Product.DisplayName + " – Setup";
        viewModel.CloseRequested += (_, _) => Close();

        // Ohne Symbol bleibt das Fenster benutzbar.
        try
        {
            ProductIcon.Source = new BitmapImage(new Uri(viewModel.Product.IconPackUri, UriKind.Absolute));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UriFormatException or NotSupportedException)
        {
            ProductIcon.Visibility = Visibility.Collapsed;
        }

        // Beim Schließen setzen: Nach "Closed" hat WPF das Beenden mit Code 0 bereits begonnen.
        Closing += (_, _) => Application.Current?.Shutdown(_viewModel.Page == SetupPage.Done ? 0 : 1);
    }
}
