using System.Windows;
using XRechnung.PdfEmbedder.ViewModels;

namespace XRechnung.PdfEmbedder.Shell;

/// <summary>Das Hauptfenster mit Navigation, Benachrichtigungen und den fünf Seiten.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();
        DragOver += OnDragOver;
        Drop += OnDrop;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>Dropped files go to the workspace: an invoice, PDFs or a licence file.</summary>
    private void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && _viewModel.Workspace.DropFilesCommand.CanExecute(files))
        {
            _viewModel.Workspace.DropFilesCommand.Execute(files);
        }
    }
}
