using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MileVik.Viewer.Services;

/// <summary>
///     LibVLC reads from its own http client, which knows nothing about the pinned hub certificate. This answers clip
///     requests (including Range requests for scrubbing) on a loopback port behind a random secret and pipes them
///     through the token-bearing pinned client.
///     The listener is bound to the IPv4 loopback address and the URL handed to VLC names that same address, so the
///     player never has to resolve "localhost".
/// </summary>
public sealed class ClipProxy : IDisposable
{
    /// <summary>
    /// 16 random bytes as 32 hex characters, new on each run, so clip URLs from an earlier run stop
    /// working.
    /// </summary>
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    private readonly Dictionary<Guid, HubSession> _sessions = new();
    private readonly object _gate = new();
    private WebApplication? _app;
    private int _port;

    /// <summary>
    /// Registers the latest session per hub id; a newer session for the same hub replaces the older
    /// one for URLs already handed out.
    /// </summary>
    public string UrlFor(HubSession session, int clipId)
    {
        EnsureStarted();
        lock (_gate)
        {
            _sessions[session.Hub.Id] = session;
        }

        return $"http://127.0.0.1:{_port}/clip/{_secret}/{session.Hub.Id}/{clipId}";
    }

    private void EnsureStarted()
    {
        lock (_gate)
        {
            if (_app is not null)
            {
                return;
            }

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the OS pick a free port; the chosen one is read back from the server
            // addresses after start.
            builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, 0));

            WebApplication app = builder.Build();
            app.MapGet("/clip/{secret}/{hubId:guid}/{clipId:int}", HandleAsync);
            // Started synchronously under the lock so the port is known before any URL is built.
            app.StartAsync().GetAwaiter().GetResult();
            _port = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First()).Port;
            _app = app;
        }
    }

    private async Task HandleAsync(string secret, Guid hubId, int clipId, HttpContext ctx)
    {
        // Compared in fixed time, and a wrong secret answers 404 like an unknown path, revealing
        // nothing about the route.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(_secret)))
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        HubSession? session;
        lock (_gate)
        {
            _sessions.TryGetValue(hubId, out session);
        }

        if (session is null)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        RangeHeaderValue? range = null;
        if (ctx.Request.Headers.Range is { Count: > 0 } raw)
        {
            // A malformed Range is the client's problem, not a reason to fail - playing the whole file still beats nothing.
            RangeHeaderValue.TryParse(raw.ToString(), out range);
        }

        using HttpResponseMessage upstream = await session.CallAsync(a => a.OpenClipStreamAsync(clipId, range, ctx.RequestAborted), ctx.RequestAborted);
        // Status, Content-Range and length are passed through so a 206 partial response reaches
        // VLC intact for seeking.
        ctx.Response.StatusCode = (int)upstream.StatusCode;

        if (upstream.Content.Headers.ContentRange is { } contentRange)
        {
            ctx.Response.Headers.ContentRange = contentRange.ToString();
        }

        if (upstream.Content.Headers.ContentType is { } contentType)
        {
            ctx.Response.ContentType = contentType.ToString();
        }

        ctx.Response.ContentLength = upstream.Content.Headers.ContentLength;
        await using Stream body = await upstream.Content.ReadAsStreamAsync(ctx.RequestAborted);
        await body.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
    }

    public void Dispose()
    {
        // Stop is waited on for at most one second.
        WebApplication? app = _app;
        if (app is null)
        {
            return;
        }

        using CancellationTokenSource cts = new(TimeSpan.FromSeconds(1));
        try
        {
            // Run free of the caller's SynchronizationContext: on the UI thread, the stop's continuations would
            // otherwise wait for the very thread that is blocked here.
            Task.Run(() => app.StopAsync(cts.Token)).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            // A slow loopback shutdown is not worth waiting for.
        }

        _app = null;
    }
}
