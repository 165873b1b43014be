using System.Windows.Controls;

namespace MileVik.Viewer.Views;

/// <summary>The workspace for <see cref="ViewModels.MainViewModel"/>: the header and the Live and Playback tabs.</summary>
public partial class MainView : UserControl
{
    public MainView() => InitializeComponent();
}
