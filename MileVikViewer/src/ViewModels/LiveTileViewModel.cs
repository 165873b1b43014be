using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Core.Live;
using MileVik.Viewer.Core.Security;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.ViewModels;

// One cell in the live grid: shows a single camera over a live socket of JPEG frames. The tile keeps
// reconnecting until stopped, so a hub restart or network blip heals itself. Decoding happens on a
// background thread with a frozen BitmapSource, so the UI thread just swaps an image.
public sealed partial class LiveTileViewModel : ObservableObject, IDisposable
{
    private static readonly TimeSpan NoFrameTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(15);

    private readonly HubSession _session;
    private CancellationTokenSource? _cts;
    private ImageSource? _pendingFrame;
    private int _uiPostPending;
    private bool _running;

    [ObservableProperty]
    private CameraInfo? _camera;

    [ObservableProperty]
    private ImageSource? _frame;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private bool _isLive;

    public LiveTileViewModel(HubSession session, bool mainStream)
    {
        _session = session;
        MainStream = mainStream;
    }

    public bool MainStream { get; }

    public bool HasCamera =>
        Camera is not null;

    // Raised when the user picks or clears a camera on this tile, so the screen can persist the layout.
    public event Action<LiveTileViewModel>? CameraPicked;

    public void PickCamera(CameraInfo? camera)
    {
        // Without this check, picking the same camera would restart the stream and save the layout
        // again.
        if (Equals(Camera, camera))
        {
            return;
        }
        Camera = camera;
        CameraPicked?.Invoke(this);
    }

    // Called when the selected camera changes. If the tile is running, restart on the new camera; if the
    // tile is stopped, leave the connection shut.
    partial void OnCameraChanged(CameraInfo? value)
    {
        OnPropertyChanged(nameof(HasCamera));
        if (_running)
        {
            Restart();
        }
    }

    public void Start()
    {
        _running = true;
        Restart();
    }

    public void Stop()
    {
        _running = false;
        Cancel();
        Frame = null;               // releases the last decoded image
        IsLive = false;
        Status = Camera is null ? "" : "Paused";
    }

    private void Restart()
    {
        Cancel();
        Frame = null;
        IsLive = false;
        var camera = Camera;
        if (camera is null)
        {
            Status = "No camera selected";
            return;
        }

        // The source is kept in a local so this run keeps its own token even after a later Restart
        // swaps _cts.
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(camera, cts.Token));
    }

    private void Cancel()
    {
        // Exchange makes sure only one caller cancels and disposes a given source.
        var previous = Interlocked.Exchange(ref _cts, null);
        previous?.Cancel();
        previous?.Dispose();
    }

    private async Task RunAsync(CameraInfo camera, CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        // Each pass is one connection attempt; cancellation from Cancel, Stop or Dispose is the
        // only way out besides sign-out or a certificate mismatch.
        while (!ct.IsCancellationRequested)
        {
            var gotFrames = false;
            // The token is captured before any attempt so RenewAsync can tell whether another tile
            // already renewed it since.
            var tokenAtStart = _session.Api.Token;
            var openFailedWith401 = false;
            try
            {
                Post(() => { Status = "Connecting…"; IsLive = false; });

                // A live stream can run far longer than the upgrade token's hour. A known expiry makes
                // that a deliberate reconnect for every camera; an unknown JWT keeps only the 401 retry.
                if (_session.Api.Identity?.IsExpired(TimeSpan.FromMinutes(5)) == true &&
                    !await _session.RenewAsync(tokenAtStart, ct))
                {
                    Post(() => Status = "Signed out");
                    return;
                }

                using var socket = await _session.Api.OpenLiveSocketAsync(camera.Id, MainStream, ct);

                // The watchdog below covers a connection that opens and then produces nothing.
                var lastFrame = Environment.TickCount64;
                using var watchdogCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Aborting the socket from the watchdog makes the frame reader below throw, which
                // lands in the general catch and leads to a reconnect.
                var watchdog = WatchdogAsync(socket, () => Volatile.Read(ref lastFrame), watchdogCts.Token);
                try
                {
                    await foreach (var jpeg in LiveFrameReader.ReadFramesAsync(socket, ct))
                    {
                        Volatile.Write(ref lastFrame, Environment.TickCount64);
                        if (Decode(jpeg) is { } image)
                        {
                            if (!gotFrames)
                            {
                                gotFrames = true;
                                backoff = TimeSpan.FromSeconds(1);   // a good connection resets the backoff
                            }
                            ShowFrame(image, ct);
                        }
                    }
                }
                finally
                {
                    // Stopped however the reader ends: disposing the source alone would not stop
                    // the watchdog, which would later abort the disposed socket.
                    watchdogCts.Cancel();
                }
                // The reader ended normally, so the watchdog is awaited before the socket is
                // disposed by the using.
                await watchdog;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (CertificateMismatchException ex)
            {
                // Retrying won't help: the hub is presenting a certificate we haven't accepted.
                Log.Warn($"Live view for {camera.Name}: {ex.Message}");
                Post(() => { Status = "Hub certificate changed"; IsLive = false; });
                return;
            }
            catch (WebSocketException ex) when (ex.Message.Contains("401", StringComparison.Ordinal))
            {
                openFailedWith401 = true;
            }
            catch (Exception ex)
            {
                Log.Warn($"Live view for {camera.Name} dropped", ex);
            }

            if (openFailedWith401)
            {
                if (!await _session.RenewAsync(tokenAtStart, ct))
                {
                    Post(() => Status = "Signed out");
                    return;
                }
            }
            else
            {
                Post(() =>
                {
                    Status = gotFrames ? "Reconnecting…" : "No signal";
                    IsLive = false;
                });
                // A connection that streamed and then dropped retries after 300 ms; one that never
                // produced a frame waits 1, 2, 4, 8, then 15 s at most.
                var delay = gotFrames ? TimeSpan.FromMilliseconds(300) : backoff;
                if (!gotFrames)
                {
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));
                }
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    // Polls every 2 s until told to stop, and aborts the socket once no frame has arrived within the timeout.
    private static async Task WatchdogAsync(ClientWebSocket socket, Func<long> lastFrameTick, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                // With 2 s polling and a 10 s timeout, a silent socket is aborted between 10 and
                // 12 s after its last frame.
                if (Environment.TickCount64 - lastFrameTick() > NoFrameTimeout.TotalMilliseconds)
                {
                    socket.Abort();
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown path: the reader finished and cancelled us.
        }
    }

    private static BitmapSource? Decode(byte[] jpeg)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // decode fully now, so the stream can be disposed
            image.StreamSource = new MemoryStream(jpeg);
            image.EndInit();
            // Freezing lets the image, built on a background thread, be handed to the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException
                                     or InvalidOperationException)
        {
            // A corrupt JPEG from a flaky camera is dropped rather than tearing down the connection.
            return null;
        }
    }

    // Latest-wins: drop intermediate frames and post at most one UI update at a time, so a fast stream
    // can't pile events onto the dispatcher.
    private void ShowFrame(ImageSource image, CancellationToken ct)
    {
        // A frame decoded after Restart belongs to the camera this tile no longer shows.
        if (ct.IsCancellationRequested)
        {
            return;
        }
        // The frame is stored before the flag is claimed, so a post already queued still picks up
        // this newer frame.
        Volatile.Write(ref _pendingFrame, image);
        if (Interlocked.Exchange(ref _uiPostPending, 1) == 1)
        {
            return;
        }
        _ = Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before reading the frame, so a frame written after this read
            // triggers a fresh post rather than being lost.
            Interlocked.Exchange(ref _uiPostPending, 0);
            // A post queued before Stop or Restart must not bring back the frame they just cleared.
            if (!_running || ct.IsCancellationRequested)
            {
                return;
            }
            var latest = Volatile.Read(ref _pendingFrame);
            if (latest is not null)
            {
                Frame = latest;
                if (!IsLive)
                {
                    IsLive = true;
                    Status = "";
                }
            }
        });
    }

    private static void Post(Action action)
    {
        // Without a running Application, for example during shutdown, the update is silently
        // skipped.
        _ = Application.Current?.Dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        Cancel();
    }
}
