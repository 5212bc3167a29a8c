using System.Windows;
using XRechnung.PdfEmbedder.ViewModels;
using XRechnung.Suite.DesignSystem;
using XRechnung.Suite.DesignSystem.Services;

namespace XRechnung.PdfEmbedder.Shell;

/// <summary>Die WPF-Anwendung: setzt die Dienste zusammen und zeigt das Hauptfenster.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = AppServicesFactory.Create(
            new WpfDialogService(), new WpfFilePickerService(), new WpfShellService(), new WpfClipboardService(), ThemeManager.Instance);
        var viewModel = new MainViewModel(services);
        MainWindow = new MainWindow(viewModel);
        MainWindow.Show();
        // Files given on the command line (not the setup's "--" arguments) are opened at once.
        await viewModel.InitializeAsync(e.Args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList());
    }
}
