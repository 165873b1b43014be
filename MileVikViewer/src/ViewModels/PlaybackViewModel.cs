using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.ViewModels;

/// <summary>
/// Find recordings — by camera and a time window, or search the index of recognised
/// plates / people — then play one inside the app and download it.
///
/// The enemy is anything that makes a person wait with nothing happening: every search
/// runs off the UI thread and can be cancelled by the next one; a download reports its
/// percentage as it goes; and a clip that is still being written is played growing,
/// not refused.
/// </summary>
public sealed partial class PlaybackViewModel : ObservableObject, IDisposable
{
    private readonly HubSession _session;
    private readonly AppServices _services;
    private MediaPlayer? _player;
    private CancellationTokenSource? _searchCts;

    public PlaybackViewModel(HubSession session, AppServices services)
    {
        _session = session;
        _services = services;
        SelectedCamera = session.Cameras.FirstOrDefault();
        FromDate = ToDate = DateTime.Today;
    }

    public ObservableCollection<ClipRow> Results { get; } = new();
    public IReadOnlyList<CameraInfo> Cameras => _session.Cameras;
    public IReadOnlyList<double> Speeds { get; } = [0.5, 1.0, 2.0, 4.0];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeedsCamera), nameof(NeedsSearchText), nameof(SearchTextHint))]
    public partial SearchMode Mode { get; set; } = SearchMode.Camera;

    [ObservableProperty] public partial CameraInfo? SelectedCamera { get; set; }
    [ObservableProperty] public partial DateTime FromDate { get; set; }
    [ObservableProperty] public partial DateTime ToDate { get; set; }
    [ObservableProperty] public partial string FromTime { get; set; } = "00:00";
    [ObservableProperty] public partial string ToTime { get; set; } = "23:59";
    [ObservableProperty] public partial string SearchText { get; set; } = "";

    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string Message { get; set; } = "Choose a camera and a day, then Search.";

    // ---- Player ------------------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    public partial ClipRow? SelectedClip { get; set; }

    /// The player, created only when the first clip is played — LibVLC is native and
    /// its window takes a moment to build, so don't pay for it on the Live tab too.
    public MediaPlayer? Player => _player;

    [ObservableProperty] public partial bool IsPlaying { get; set; }
    [ObservableProperty] public partial string TimeText { get; set; } = "";
    [ObservableProperty] public partial double Position { get; set; }

    /// The timeline slider is being dragged — don't fight it while vlc keeps reporting.
    public bool IsScrubbing { get; set; }

    [ObservableProperty] public partial double Speed { get; set; } = 1.0;
    [ObservableProperty] public partial int Volume { get; set; } = 80;
    [ObservableProperty] public partial string PlayerMessage { get; set; } = "Select a recording to play it.";

    // ---- Download ----------------------------------------------------------------

    /// 0..1, and whether a download is running.
    [ObservableProperty] public partial double DownloadProgress { get; set; }
    [ObservableProperty] public partial bool IsDownloading { get; set; }
    [ObservableProperty] public partial string DownloadStatus { get; set; } = "";

    /// Where the last download landed, so it can be found afterwards.
    [ObservableProperty] public partial string? LastDownloadPath { get; set; }

    public bool HasSelection => SelectedClip != null;

    /// Search by camera needs a camera picked; the text boxes say what each mode wants.
    public bool NeedsCamera => Mode == SearchMode.Camera;

    /// Plate and Person searches use the search field — only camera mode doesn't.
    public bool NeedsSearchText => Mode != SearchMode.Camera;
    public string SearchTextHint => Mode == SearchMode.Plate ? "Number plate (blank = every plate)" : "Person's name";

    [RelayCommand]
    private async Task SearchAsync()
    {
        if (!TryParseWindow(out var from, out var to, out var problem))
        {
            Message = problem;
            return;
        }

        if (Mode == SearchMode.Camera && SelectedCamera is null)
        {
            Message = "Choose a camera first.";
            return;
        }

        // Person search requires a name to search for
        if (Mode == SearchMode.Person && string.IsNullOrWhiteSpace(SearchText))
        {
            Message = "Enter the person's name to search for.";
            return;
        }

        // Cancelling the previous token makes its pending call end in OperationCanceledException,
        // which is swallowed below, so only the newest search writes Results and Message.
        _searchCts?.Cancel();
        // The local copy is captured by the lambdas and the finally block, so each search keeps
        // its own token even after _searchCts is replaced.
        var cts = _searchCts = new CancellationTokenSource();
        IsBusy = true;
        Message = "Searching…";
        Results.Clear();

        try
        {
            IEnumerable<ClipRow> rows;
            if (Mode == SearchMode.Camera)
            {
                var camera = SelectedCamera!;
                var clips = await _session.CallAsync(a => a.GetClipsAsync(camera.Id, from, to, cts.Token), cts.Token);
                rows = clips.Select(c => new ClipRow(c.Id, camera.Name, c.StartTime.LocalDateTime, c.Duration,
                    Describe(c.TriggerType), Detail(c.DetectedPlateNumber, c.PlateLabel, c.DetectedPersonName, c.CaseNote), c.FileSizeBytes, c.IsPlayable));
            }
            else
            {
                var type = Mode == SearchMode.Plate ? "plate" : "person";
                var value = Mode == SearchMode.Plate
                    ? (string.IsNullOrWhiteSpace(SearchText) ? "*" : SearchText.Trim())
                    : SearchText.Trim();
                var hits = await _session.CallAsync(a => a.SearchAsync(type, value, from, to, cts.Token), cts.Token);
                rows = hits.Select(c => new ClipRow(c.Id, c.CameraName ?? $"Camera {c.CameraId}", c.StartTime.LocalDateTime,
                    c.EndTime - c.StartTime,
                    type == "plate" ? "Plate" : "Person",
                    Detail(c.DetectedPlateNumber, c.PlateLabel, c.DetectedPersonName, c.CaseNote), c.FileSizeBytes, true));
            }

            // Newest first, whichever mode produced the rows.
            foreach (var row in rows.OrderByDescending(r => r.Start))
                Results.Add(row);

            Message = Results.Count == 0
                ? "No recordings found for that search."
                : $"{Results.Count} recording{(Results.Count == 1 ? "" : "s")} found.";
        }
        catch (OperationCanceledException)
        {
            // superseded by a newer search
        }
        catch (Exception ex) when (ex is HubApiException or HttpRequestException or Core.Security.CertificateMismatchException)
        {
            Message = ex.Message;
            Log.Warn("Playback search failed", ex);
        }
        finally
        {
            // Only the search that still owns _searchCts may clear IsBusy; a cancelled older
            // search finishing late must not hide the spinner of the one that replaced it.
            if (ReferenceEquals(_searchCts, cts)) IsBusy = false;
        }
    }

    [RelayCommand]
    private void SetDay(string which)
    {
        var day = which == "yesterday" ? DateTime.Today.AddDays(-1) : DateTime.Today;
        FromDate = ToDate = day;
        FromTime = "00:00";
        ToTime = "23:59";
    }

    private bool TryParseWindow(out DateTimeOffset from, out DateTimeOffset to, out string problem)
    {
        from = to = default;
        problem = "";
        if (!TimeSpan.TryParse(FromTime, out var fromT) || !TimeSpan.TryParse(ToTime, out var toT))
        {
            problem = "Enter times like 08:30.";
            return false;
        }

        // Local wall-clock time; the Hub compares it against UTC-stored clips.
        var start = DateTime.SpecifyKind(FromDate.Date + fromT, DateTimeKind.Local);
        // The 59 seconds make the end minute inclusive: 23:59 becomes 23:59:59, so a whole day
        // from 00:00 to 23:59 covers every second of it.
        var end = DateTime.SpecifyKind(ToDate.Date + toT, DateTimeKind.Local).AddSeconds(59); // inclusive
        // A window whose end is not after its start is refused here rather than sent to the Hub;
        // the same day with 10:00 to 09:00 fails, but 10:00 to 10:00 passes because of the added
        // 59 seconds.
        if (end <= start) { problem = "The end must be after the start."; return false; }

        from = new DateTimeOffset(start);
        to = new DateTimeOffset(end);
        return true;
    }

    private static string Describe(string? trigger) => trigger switch { "" or null => "Recording", "Motion" => "Motion", var t => t! };

    private static string? Detail(string? plate, string? plateLabel, string? person, string? note)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(plate)) parts.Add(string.IsNullOrWhiteSpace(plateLabel) ? plate! : $"{plate} ({plateLabel})");
        if (!string.IsNullOrWhiteSpace(person)) parts.Add(person!);
        if (!string.IsNullOrWhiteSpace(note)) parts.Add("Note: " + note);
        return string.Join(" · ", parts);
    }

    // ---- Playback ------------------------------------------------------------------

    private bool EnsurePlayer()
    {
        if (_player != null) return true;
        try
        {
            _player = new MediaPlayer(_services.LibVlc) { Volume = Volume };
            // LibVLC raises these events on its own threads, so every property change is
            // marshalled to the UI dispatcher.
            _player.Playing += (_, _) => OnUi(() => { IsPlaying = true; PlayerMessage = ""; });
            _player.Paused += (_, _) => OnUi(() => IsPlaying = false);
            _player.Stopped += (_, _) => OnUi(() => IsPlaying = false);
            _player.EndReached += (_, _) => OnUi(() => { IsPlaying = false; Position = 1; });
            _player.EncounteredError += (_, _) => OnUi(() =>
            {
                IsPlaying = false;
                PlayerMessage = "This recording could not be played. It may still be being written, or the Hub could not read it.";
            });
            _player.PositionChanged += (_, e) => OnUi(() =>
            {
                // While the slider is dragged, vlc's own position reports are dropped so the thumb
                // does not jump back under the pointer.
                if (IsScrubbing) return;
                Position = e.Position;
                UpdateTimeText();
            });
            // Player is a plain property over _player, so the view has to be told when it first
            // becomes non-null.
            OnPropertyChanged(nameof(Player));
            return true;
        }
        catch (Exception ex) when (ex is VLCException or DllNotFoundException or InvalidOperationException)
        {
            Log.Error("LibVLC could not start", ex);
            PlayerMessage = "The video player could not start on this PC.";
            return false;
        }
    }

    partial void OnSelectedClipChanged(ClipRow? value)
    {
        DownloadStatus = "";
        LastDownloadPath = null;
        if (value is null) return;
        // A clip that is gone is not sent to vlc; the current clip is stopped so the old picture
        // does not stay on screen under the new message.
        if (!value.IsPlayable) { Stop(); PlayerMessage = "This recording is no longer on the Hub or in cloud storage."; return; }
        Play(value);
    }

    partial void OnSpeedChanged(double value) => _player?.SetRate((float)value);
    partial void OnVolumeChanged(int value) { if (_player != null) _player.Volume = value; }

    private void Play(ClipRow clip)
    {
        if (!EnsurePlayer()) return;

        PlayerMessage = "Loading…";
        Position = 0;

        var url = _services.ClipProxy.UrlFor(_session, clip.Id);
        // Disposing the Media right after Play is allowed because the player keeps its own
        // reference to the media it is playing.
        using var media = new Media(_services.LibVlc, new Uri(url));
        // Follow a clip still being written instead of stopping dead at the last
        // byte that was on disk when vlc asked.
        media.AddOption(":network-caching=1200");
        _player!.Play(media);
        // The rate is set again after each Play so a new clip keeps the chosen speed.
        _player.SetRate((float)Speed);
    }

    [RelayCommand]
    private void TogglePlay()
    {
        if (_player is null || SelectedClip is null) return;
        // After the end, or before anything has loaded, Pause would do nothing, so the clip is
        // loaded again from the start.
        if (_player.State is VLCState.Ended or VLCState.NothingSpecial) { Play(SelectedClip); return; }
        _player.Pause(); // vlc has no pause command — it toggles, and the Paused event lands here
    }

    [RelayCommand]
    private void Skip(string seconds)
    {
        if (_player is null || !_player.IsSeekable) return;
        // The jump stays between the start and half a second before the end, so skipping forward
        // does not run past the end and stop playback; with Length unknown (0 or below), the upper
        // limit is 0.
        _player.Time = Math.Clamp(_player.Time + int.Parse(seconds) * 1000L, 0, Math.Max(_player.Length - 500, 0));
    }

    public void SeekTo(double fraction)
    {
        // Capped at 0.999 for the same reason as Skip: a seek to exactly the end would end the
        // clip. Position still takes the raw fraction so the slider stays where it was dropped.
        if (_player?.IsSeekable == true) _player.Position = (float)Math.Clamp(fraction, 0, 0.999);
        Position = fraction;
        UpdateTimeText();
    }

    private void UpdateTimeText()
    {
        if (_player == null) return;
        TimeText = Format(TimeSpan.FromMilliseconds(Math.Max(_player.Time, 0))) + " / "
                   + Format(TimeSpan.FromMilliseconds(Math.Max(_player.Length, 0)));
    }

    /// <summary>
    /// Example: 75 seconds shows as 1:15, and 3725 seconds as 1:02:05.
    /// </summary>
    private static string Format(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    private void Stop() => _player?.Stop();

    /// The app went away — down to the tray, or quitting — so stop showing the clip.
    public void Pause()
    {
        if (_player?.IsPlaying == true) _player.Pause();
    }

    [RelayCommand]
    private async Task DownloadAsync(ClipRow? clip)
    {
        clip ??= SelectedClip;
        // Only one download runs at a time; a second request while one is running is ignored
        // rather than queued.
        if (clip is null || IsDownloading) return;

        IsDownloading = true;
        DownloadProgress = 0;
        DownloadStatus = "Downloading…";
        LastDownloadPath = null;
        try
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Progress<T> captures the UI context it is created on, so DownloadProgress is set on
            // the UI thread.
            var progress = new Progress<double>(p => DownloadProgress = p);
            // Downloads are not cancelled by a new search or a new selection; they run until they
            // succeed or fail.
            var result = await _session.CallAsync(a => a.DownloadClipExportAsync(clip.Id, _services.DownloadFolder, progress), CancellationToken.None);
            Log.Info($"Downloaded clip {clip.Id} ({new FileInfo(result.FilePath).Length:N0} bytes) in {timer.Elapsed.TotalSeconds:0.0}s");
            LastDownloadPath = result.FilePath;
            DownloadStatus = result.Sha256Hex is null
                ? $"Saved to {result.FilePath}"
                : $"Saved to {result.FilePath}\nSHA-256 {result.Sha256Hex} (also recorded in the Hub's audit log)";
        }
        catch (Exception ex) when (ex is HubApiException or HttpRequestException or IOException or Core.Security.CertificateMismatchException)
        {
            DownloadStatus = ex.Message;
            Log.Warn($"Download of clip {clip.Id} failed", ex);
        }
        finally
        {
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void ShowInFolder()
    {
        // The Hub picked this name, not us — only hand explorer.exe a path that
        // actually exists on disk.
        var path = LastDownloadPath;
        // The path is quoted because the file name may contain spaces, and explorer's /select
        // switch needs it as a single argument.
        if (path != null && File.Exists(path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
    }

    private static void OnUi(Action action) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(action);

    public void Dispose()
    {
        _searchCts?.Cancel();
        var player = _player;
        // _player is cleared before teardown so that anything reading Player afterwards sees null
        // and not a player that is being disposed.
        _player = null;
        if (player is null) return;

        // Stop() and Dispose() are synchronous and can block for a while (they make
        // native calls and wait on libVLC worker threads). Doing this on the UI
        // thread makes the window appear to hang. Do the native teardown on a
        // background thread and wait at most briefly for it, so the app always
        // closes promptly.
        var task = Task.Run(() =>
        {
            try { player.Stop(); }
            finally { player.Dispose(); }
        });
        // Waits at most two seconds; if the native teardown takes longer, it carries on in the
        // background while the app closes.
        task.Wait(TimeSpan.FromSeconds(2));
    }
}
