using System.Windows.Controls;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer.Views;

/// <summary>The live grid for <see cref="LiveViewModel"/>.</summary>
public partial class LiveView : UserControl
{
    public LiveView() => InitializeComponent();

    /// <summary>
    /// A camera picked on a tile goes through PickCamera, which saves the layout. Only a selected
    /// camera counts: a picker losing its items as the grid is rebuilt or closed clears no tile.
    /// </summary>
    private void OnCameraSelected(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: LiveTileViewModel tile } && e.AddedItems.Count > 0 && e.AddedItems[0] is CameraInfo camera)
            tile.PickCamera(camera);
    }
}
