namespace MileVik.Viewer.ViewModels;

/// <summary>
/// One recording in the playback results, as the list shows it: when it starts (local time), how
/// long it runs, what it is and whether it can still be played.
/// </summary>
public sealed record ClipRow(
    int Id,
    string CameraName,
    DateTime Start,
    TimeSpan Duration,
    string Kind,
    string? Detail,
    long SizeBytes,
    bool IsPlayable);
