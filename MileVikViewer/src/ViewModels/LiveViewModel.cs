/*
 * Holds the Live screen's grid of camera tiles, its layout preset and the one tile that may be
 * maximised, and persists the layout plus each cell's camera ID per hub in settings. The
 * constructor restores a saved grid or picks a default, and BuildTiles recreates every tile
 * whenever the layout changes, carrying cameras over by position. SetActive starts or stops
 * streaming. Maximising stops the grid and streams a separate main-stream tile, which is disposed
 * when it is replaced or cleared.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.ViewModels;

// The grid layouts a user can pick.
public sealed record LayoutOption(int Columns, int Rows)
{
    public int Cells => Columns * Rows;
    public string Name => Cells == 1 ? "1 camera" : $"{Columns} × {Rows}";
    public override string ToString() => Name;
}

// The Live screen: a grid of camera tiles, one of which can be promoted to a full-resolution view.
public sealed partial class LiveViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Ordered by ascending cell count (1, 2, 4, 6, 9, 12, 16), which DefaultLayoutFor relies on: 5
    /// cameras gives 3 × 2, and 20 cameras fits none, so it falls back to 4 × 4.
    /// </summary>
    public static readonly IReadOnlyList<LayoutOption> LayoutOptions = new[]
    {
        new LayoutOption(1, 1), new LayoutOption(2, 1), new LayoutOption(2, 2),
        new LayoutOption(3, 2), new LayoutOption(3, 3), new LayoutOption(4, 3), new LayoutOption(4, 4),
    };

    private readonly HubSession _session;
    private readonly AppServices _services;
    private bool _active;

    [ObservableProperty]
    private LayoutOption _layout;

    [ObservableProperty]
    private LiveTileViewModel? _maximised;

    public ObservableCollection<LiveTileViewModel> Tiles { get; } = [];

    public LiveViewModel(HubSession session, AppServices services)
    {
        _session = session;
        _services = services;
        var saved = services.Settings.Layouts.GetValueOrDefault(session.Hub.Id);
        // A saved size that matches no preset falls back to the default for the camera count, but
        // its slots are still restored below.
        _layout = saved is null
            ? DefaultLayoutFor(session.Cameras.Count)
            : LayoutOptions.FirstOrDefault(l => l.Columns == saved.Columns && l.Rows == saved.Rows)
              ?? DefaultLayoutFor(session.Cameras.Count);
        // The field was set directly rather than through Layout, so OnLayoutChanged does not run
        // and nothing is saved during construction.
        BuildTiles(saved?.Slots);
    }

    public IReadOnlyList<Core.Api.CameraInfo> Cameras => _session.Cameras;

    public bool HasCameras => _session.Cameras.Count > 0;

    // True while one tile has been promoted to full screen (real UI state, so it is data-bound rather than
    // read directly off the view).
    public bool IsMaximised => Maximised is not null;

    // The preset a blank grid starts on: the smallest one that fits every camera, or the largest when none does.
    private static LayoutOption DefaultLayoutFor(int cameraCount) =>
        LayoutOptions.FirstOrDefault(l => l.Cells >= Math.Max(1, cameraCount))
        ?? LayoutOptions[^1];

    private void BuildTiles(int?[]? savedSlots)
    {
        foreach (var tile in Tiles)
        {
            tile.Dispose();
        }
        Tiles.Clear();

        // With no saved slots, cameras fill cells in session order, and cameras beyond the cell
        // count get no tile.
        var slots = savedSlots ?? _session.Cameras.Select(c => (int?)c.Id).ToArray();
        for (var i = 0; i < Layout.Cells; i++)
        {
            var tile = new LiveTileViewModel(_session, mainStream: false);
            var id = i < slots.Length ? slots[i] : null;
            // A slot past the saved array, or an ID no longer among the session's cameras, yields
            // an empty tile. Setting Camera directly raises no CameraPicked, and the new tile is
            // not running, so nothing restarts.
            tile.Camera = id is null ? null : _session.Cameras.FirstOrDefault(c => c.Id == id);
            tile.CameraPicked += _ => Save();
            Tiles.Add(tile);
        }

        // While a tile is maximised, the grid stays stopped.
        if (_active && Maximised is null)
        {
            foreach (var tile in Tiles)
            {
                tile.Start();
            }
        }
    }

    private void Save()
    {
        // Slots holds one entry per cell in grid order, with null for an empty cell.
        _services.Settings.Layouts[_session.Hub.Id] = new GridLayout
        {
            Columns = Layout.Columns,
            Rows = Layout.Rows,
            Slots = Tiles.Select(t => t.Camera?.Id).ToArray(),
        };
        _services.SaveSettings();
    }

    // The Live screen only streams while it is the visible page.
    public void SetActive(bool active)
    {
        _active = active;
        // While maximised, only that tile streams and the grid is left alone.
        if (Maximised is not null)
        {
            if (active)
            {
                Maximised.Start();
            }
            else
            {
                Maximised.Stop();
            }
            return;
        }

        foreach (var tile in Tiles)
        {
            if (active)
            {
                tile.Start();
            }
            else
            {
                tile.Stop();
            }
        }
    }

    partial void OnLayoutChanged(LayoutOption value)
    {
        // Cameras carry over by position, so going from 3 × 3 to 2 × 2 keeps the first four and
        // drops the rest.
        BuildTiles(Tiles.Select(t => t.Camera?.Id).ToArray());
        Save();
    }

    partial void OnMaximisedChanged(LiveTileViewModel? oldValue, LiveTileViewModel? newValue)
    {
        OnPropertyChanged(nameof(IsMaximised));
        // The new tile is started by Maximise after assignment, so only the old one needs cleanup
        // here.
        oldValue?.Dispose();
    }

    [RelayCommand]
    private void Maximise(LiveTileViewModel? tile)
    {
        // Invoking the command again while maximised acts as a toggle back to the grid.
        if (Maximised is not null)
        {
            Restore();
            return;
        }
        var camera = tile?.Camera;
        if (camera is null)
        {
            return;
        }

        foreach (var t in Tiles)
        {
            t.Stop();
        }
        var maximised = new LiveTileViewModel(_session, mainStream: true) { Camera = camera };
        Maximised = maximised;
        maximised.Start();
    }

    [RelayCommand]
    private void Restore()
    {
        // Clearing Maximised disposes the full-view tile through OnMaximisedChanged.
        Maximised = null;
        if (_active)
        {
            foreach (var tile in Tiles)
            {
                tile.Start();
            }
        }
    }

    [RelayCommand]
    private void Clear(LiveTileViewModel? tile)
    {
        // PickCamera raises CameraPicked, which saves the layout.
        tile?.PickCamera(null);
    }

    public void Dispose()
    {
        foreach (var tile in Tiles)
        {
            tile.Dispose();
        }
        // The maximised tile is not in Tiles, so it is disposed separately.
        Maximised?.Dispose();
    }
}
