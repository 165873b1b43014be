namespace MileVik.Viewer.Services;

/// <summary>A custom grid. Per-hub, not global: every NVR has its own cameras and its own shape for "two by two".</summary>
public sealed class GridLayout
{
    /// <summary>
    /// Defaults give a two by two grid; Slots holds one nullable entry per cell, null meaning an
    /// empty cell.
    /// </summary>
    public int Columns { get; set; } = 2;
    public int Rows { get; set; } = 2;
    public int?[] Slots { get; set; } = [];
}

public sealed class ViewerSettings
{
    public Guid? LastHubId { get; set; }

    public bool StartFullScreen { get; set; }

    /// <summary>
    /// Keyed by saved hub id.
    /// </summary>
    public Dictionary<Guid, GridLayout> Layouts { get; set; } = new();

    public string? DownloadFolder { get; set; }
}
