using System.Windows;
using XRechnung.PdfEmbedder.Licensing;
using XRechnung.Suite.Deployment;

namespace XRechnung.PdfEmbedder.Shell;

/// <summary>
/// Start des Programms: ohne Herstellerschlüssel nur der Hinweis der neutralen Vorlage, sonst die
/// Einrichtung (Setup-Aufruf) oder das Programmfenster.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var product = new ProductDescriptor
        {
            DisplayName = "XRechnung PDF Embedder",
            Description = "Bettet PDF-Anlagen in XRechnungen (UBL und CII) ein und prüft die neue Datei.",
            Publisher = AppServicesFactory.Vendor,
            ExecutableName = "XRechnungPdfEmbedder.exe",
            UninstallKeyName = "XRechnungPdfEmbedder",
            UserDataDirectory = AppDataPaths.FolderName,
            IconPackUri = "pack://application:,,,/XRechnungSuite.DesignSystem;component/Assets/AppIcon.png",
            FirstInstallNote = new CompletionNote(TrialTexts.FirstInstallTitle, TrialTexts.FirstInstallText),
        };

        // The neutral template carries no vendor key: it can be neither installed nor used.
        if (new ProductKeyProvider(() => null, Environment.ProcessPath).TryGetProductKey() is null)
        {
            MessageBox.Show(TemplateTexts.Message, TemplateTexts.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }

        if (SetupBootstrapper.IsSetupInvocation(args, Environment.ProcessPath ?? string.Empty))
        {
            return SetupBootstrapper.Run(args, product);
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
