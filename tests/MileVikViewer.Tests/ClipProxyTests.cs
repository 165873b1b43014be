using System.Net;
using System.Net.Http.Headers;
using MileVik.Viewer.Core.Storage;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.Tests;

/// <summary>The loopback proxy that feeds the player, with a session signed in to the Hub stand-in.</summary>
public class ClipProxyTests
{
    [Fact]
    public async Task Proxy_url_serves_the_clip_and_ranges_behind_its_secret()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        var saved = new SavedHub { Label = "Yard", Host = "127.0.0.1", Port = hub.Port };
        using var session = new HubSession(saved, await hub.SignedInClientAsync(), services);
        var file = await File.ReadAllBytesAsync(hub.Media("yard.mp4"));
        using var http = new HttpClient();

        var url = services.ClipProxy.UrlFor(session, 101);
        Assert.StartsWith("http://127.0.0.1:", url);
        Assert.Equal(file, await http.GetByteArrayAsync(url));

        // The range 10-29 is inclusive, so the expected body is file[10..30] (20 bytes) and the
        // Content-Range ends with the file's length.
        using var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(10, 29) } };
        using var part = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal(file[10..30], await part.Content.ReadAsByteArrayAsync());
        Assert.Equal($"bytes 10-29/{file.Length}", part.Content.Headers.ContentRange!.ToString());

        var parts = url.Split('/');
        var secret = parts[4];
        // Zeros of the same length keep the URL well formed, so the 404 comes only from the
        // changed secret.
        using var wrongSecret = await http.GetAsync(url.Replace(secret, new string('0', secret.Length)));
        Assert.Equal(HttpStatusCode.NotFound, wrongSecret.StatusCode);
        using var unknownHub = await http.GetAsync(url.Replace(parts[5], Guid.NewGuid().ToString()));
        Assert.Equal(HttpStatusCode.NotFound, unknownHub.StatusCode);
    }

    [Fact]
    public async Task Dispose_on_a_UI_thread_returns_while_the_player_holds_its_connection()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        var saved = new SavedHub { Label = "Yard", Host = "127.0.0.1", Port = hub.Port };
        using var session = new HubSession(saved, await hub.SignedInClientAsync(), services);
        using var http = new HttpClient();
        // ResponseHeadersRead returns once headers arrive and leaves the body's connection open.
        using var playing = await http.GetAsync(services.ClipProxy.UrlFor(session, 101), HttpCompletionOption.ResponseHeadersRead);

        // If Dispose waited on work posted back to this thread's context, it would hang, and the
        // 5-second Join would fail.
        var ui = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            services.ClipProxy.Dispose();
        }) { IsBackground = true };
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(5)), "ClipProxy.Dispose did not return on a UI thread");
    }

    /// <summary>A UI thread's context while that thread is blocked in a call: work posted to it never runs.</summary>
    private sealed class BlockedUiContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
