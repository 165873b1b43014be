using System.Windows.Controls;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer.Views;

/// <summary>The live grid for <see cref="LiveViewModel"/>.</summary>
public partial class LiveView : UserControl
{
    public LiveView() => InitializeComponent();

    /// <summary>A camera picked on a tile goes through PickCamera, which saves the layout.</summary>
    private void OnCameraSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: LiveTileViewModel tile } picker)
            tile.PickCamera(picker.SelectedItem as CameraInfo);
    }
}
