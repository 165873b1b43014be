using System.Windows;

namespace MileVik.Viewer;

/// <summary>The one window: it shows <see cref="ViewModels.ShellViewModel.Current"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
