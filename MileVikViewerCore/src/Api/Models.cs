/*
 * Immutable records carry camera, clip, cross-camera search-result and login data, and clips
 * derive their duration and playability from stored fields.
 */
namespace MileVik.Viewer.Core.Api;

public sealed record CameraInfo(
    int    Id,
    string Name,
    bool   Enabled,
    string Manufacturer,
    string Model,
    bool   IsRecording,
    bool   HasSubStream,
    bool   SupportsAudio,
    bool   SupportsPtz,
    bool   PlateOverlay)
{
    /// <summary>
    /// A camera renders as its name alone wherever it is converted to text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record ClipInfo(
    int         Id,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    string      TriggerType,
    long        FileSizeBytes,
    bool        IsAvailableLocally,
    bool        IsInCloud,
    string?     CaseNote,
    string?     DetectedPersonName,
    string?     DetectedPlateNumber,
    string?     PlateLabel)
{
    /// <summary>
    /// Computed on each read rather than stored, e.g. start 10:00:00 and end 10:00:30 give 30
    /// seconds.
    /// </summary>
    public TimeSpan Duration => EndTime - StartTime;
    /// <summary>
    /// A clip counts as playable when either copy exists, and is false only when both flags are
    /// false.
    /// </summary>
    public bool IsPlayable => IsAvailableLocally || IsInCloud;
}

/// <summary>Camera-tagged variant for cross-camera search results.</summary>
public sealed record SearchClipInfo(
    int    Id,
    int    CameraId,
    string CameraName,
    DateTimeOffset StartTime,
    DateTimeOffset EndTime,
    string? DetectedPersonName,
    string? DetectedPlateNumber,
    string? PlateLabel,
    string? CaseNote,
    long   FileSizeBytes);

public sealed record LoginRequest(
    string Username,
    string Password,
    bool   IsWebLogin);
