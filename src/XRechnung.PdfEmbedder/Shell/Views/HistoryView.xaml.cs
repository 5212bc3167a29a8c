using System.Windows.Controls;

namespace XRechnung.PdfEmbedder.Shell.Views;

/// <summary>Seite des Hauptfensters; alle Angaben kommen aus dem View-Model.</summary>
public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();
}
