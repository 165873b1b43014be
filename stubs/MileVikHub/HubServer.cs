// Part of the stand-in for the MileVik Hub (see Program.cs): the HTTPS server and the calls it answers.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace MileVik.Hub;

/// <summary>One running stand-in Hub, serving HTTPS on 127.0.0.1 from a data folder.</summary>
public sealed class HubServer : IAsyncDisposable
{
    private const string CallerKey = "caller";
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private readonly HubData _data;
    private readonly string _folder;
    private readonly HubTokens _tokens;
    private readonly ConcurrentDictionary<string, PendingSignIn> _pending = new();
    private readonly object _fileGate = new();
    private WebApplication? _app;

    private HubServer(HubData data, string folder)
    {
        _data = data;
        _folder = folder;
        _tokens = new HubTokens(TimeSpan.FromMinutes(data.TokenLifetimeMinutes));
    }

    /// <summary>The port bound; the one asked for, or the one the system picked for port 0.</summary>
    public int Port { get; private set; }

    public static async Task<HubServer> StartAsync(int port, string dataFolder)
    {
        var hub = new HubServer(HubData.Load(dataFolder), dataFolder);
        var certificate = HubCertificate.LoadOrCreate(Path.Combine(dataFolder, "hub.pfx"));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.UseWebSockets();
        app.Use(hub.AuthenticateAsync);
        hub.Map(app);

        await app.StartAsync();
        hub._app = app;
        hub.Port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        return hub;
    }

    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    /// <summary>Every api/ call but sign-in needs a valid token: the Bearer header, or ?token= on the live socket.</summary>
    private async Task AuthenticateAsync(HttpContext ctx, RequestDelegate next)
    {
        var path = ctx.Request.Path;
        if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/auth"))
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            var token = ctx.WebSockets.IsWebSocketRequest ? ctx.Request.Query["token"].ToString()
                : header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
            if (_tokens.Validate(token) is not { } caller)
            {
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            ctx.Items[CallerKey] = caller;
        }
        await next(ctx);
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/", () => "MileVik Hub stand-in");

        app.MapPost("/api/auth/login", (LoginBody body) =>
        {
            var account = _data.Accounts.FirstOrDefault(a =>
                string.Equals(a.Username, body.Username, StringComparison.OrdinalIgnoreCase) && a.Password == body.Password);
            // Accounts with the User role sign in only at the Hub itself, never through a client.
            if (account is null || (account.Role == "User" && body.IsWebLogin)) return Results.Unauthorized();
            if (!account.TwoFactor) return Results.Ok(new { token = _tokens.Issue(account) });

            var pendingToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _pending[pendingToken] = new PendingSignIn(account);
            return Results.Ok(new { requiresTwoFactor = true, pendingToken });
        });

        app.MapPost("/api/auth/2fa/email-code", (PendingBody body) =>
        {
            if (!_pending.TryGetValue(body.PendingToken, out var pending)) return Results.Unauthorized();
            pending.Code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            var line = $"{DateTimeOffset.Now:u} to {pending.Account.Email}: your MileVik sign-in code is {pending.Code}";
            Append("outbox.txt", line);
            Console.WriteLine(line);
            return Results.Ok();
        });

        app.MapPost("/api/auth/2fa/verify", (VerifyBody body) =>
        {
            // An unknown or used pending sign-in is 401; a wrong code for a pending one is 400 with a message to show.
            if (!_pending.TryGetValue(body.PendingToken, out var pending)) return Results.Unauthorized();
            if (pending.Code is not { } code
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(body.Code)))
                return Results.BadRequest(new { message = "That code is not right. Check it, or have a new one emailed." });
            return _pending.TryRemove(body.PendingToken, out _)
                ? Results.Ok(new { token = _tokens.Issue(pending.Account) })
                : Results.Unauthorized();
        });

        app.MapGet("/api/cameras", () => _data.Cameras);
        app.MapGet("/api/layout", () => _data.Layout);

        app.MapGet("/api/cameras/{id:int}/clips", (int id, DateTimeOffset start, DateTimeOffset end, HttpContext ctx) =>
            NoPlayback(ctx) ?? Results.Ok(InWindow(start, end).Where(c => c.CameraId == id).Select(c => new
            {
                c.Id, c.StartTime, c.EndTime, c.TriggerType,
                FileSizeBytes = SizeOf(c), IsAvailableLocally = File.Exists(MediaPath(c.Media)), c.IsInCloud,
                c.CaseNote, c.DetectedPersonName, c.DetectedPlateNumber, c.PlateLabel,
            })));

        app.MapGet("/api/playback/search", (string type, string value, DateTimeOffset start, DateTimeOffset end, HttpContext ctx) =>
        {
            if (NoPlayback(ctx) is { } denied) return denied;
            if (type is not ("plate" or "person")) return Results.BadRequest(new { message = $"Unknown search type '{type}'." });
            Func<HubClip, string?> field = type == "plate" ? c => c.DetectedPlateNumber : c => c.DetectedPersonName;

            // "*" asks for every clip that has a value at all; anything else matches as a substring.
            return Results.Ok(InWindow(start, end)
                .Where(c => field(c) is { Length: > 0 } found && (value == "*" || found.Contains(value, StringComparison.OrdinalIgnoreCase)))
                .Select(c => new
                {
                    c.Id, c.CameraId, CameraName = _data.Cameras.First(k => k.Id == c.CameraId).Name, c.StartTime, c.EndTime,
                    c.DetectedPersonName, c.DetectedPlateNumber, c.PlateLabel, c.CaseNote, FileSizeBytes = SizeOf(c),
                }));
        });

        app.MapGet("/api/clips/{id:int}/stream", (int id, HttpContext ctx) =>
        {
            if (NoPlayback(ctx) is { } denied) return denied;
            if (StoredClip(id) is not { } path) return Results.NotFound();
            // Range requests are answered by ASP.NET Core's file result: 206 with Content-Range, or 416.
            return Results.File(path, ContentType(path), enableRangeProcessing: true);
        });

        app.MapGet("/api/clips/{id:int}/export", (int id, HttpContext ctx) =>
        {
            if (NoPlayback(ctx) is { } denied) return denied;
            if (StoredClip(id) is not { } path) return Results.NotFound();
            var bytes = File.ReadAllBytes(path);
            var sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var auditId = Guid.NewGuid().ToString("N");
            var clip = _data.Clips.First(c => c.Id == id);
            Append("audit.log", $"{DateTimeOffset.UtcNow:O} export clip {id} by {Caller(ctx).Username} sha256 {sha256} audit {auditId}");
            ctx.Response.Headers["X-Milevik-Export-Sha256"] = sha256;
            ctx.Response.Headers["X-Milevik-Export-Audit-Id"] = auditId;
            return Results.File(bytes, ContentType(path), $"clip-{id}-{clip.StartTime:yyyyMMdd-HHmmss}{Path.GetExtension(path)}");
        });

        app.MapGet("/api/cameras/{id:int}/stream.ws", async (int id, HttpContext ctx) =>
        {
            if (_data.Cameras.FirstOrDefault(c => c.Id == id) is not { } camera) return Results.NotFound();
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            var frames = camera.Frames.Select(f => File.ReadAllBytes(MediaPath(f))).ToArray();
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await SendFramesAsync(socket, frames, ctx.RequestAborted);
            return Results.Empty;
        });
    }

    /// <summary>Sends the frames in a loop, a few a second, until the client closes or goes away.</summary>
    private static async Task SendFramesAsync(WebSocket socket, byte[][] frames, CancellationToken aborted)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(aborted);
        var listen = Task.Run(async () =>
        {
            var buffer = new byte[1024];
            try
            {
                while ((await socket.ReceiveAsync(buffer, stop.Token)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            stop.Cancel();
        });
        try
        {
            for (var i = 0; !stop.IsCancellationRequested; i++)
            {
                if (frames.Length > 0)
                    await socket.SendAsync(frames[i % frames.Length], WebSocketMessageType.Binary, true, stop.Token);
                await Task.Delay(200, stop.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        stop.Cancel();
        await listen;
        if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    /// <summary>Who the request's token names; set by AuthenticateAsync for every api/ call past sign-in.</summary>
    private static HubCaller Caller(HttpContext ctx) => (HubCaller)ctx.Items[CallerKey]!;

    private static IResult? NoPlayback(HttpContext ctx) => Caller(ctx).CanPlayback
        ? null
        : Results.Json(new { message = "Your account is not allowed to play back recordings." }, statusCode: 403);

    /// <summary>Clips that overlap the window, oldest first.</summary>
    private IEnumerable<HubClip> InWindow(DateTimeOffset start, DateTimeOffset end)
        => _data.Clips.Where(c => c.StartTime < end && c.EndTime > start).OrderBy(c => c.StartTime);

    /// <summary>The media file of a known clip whose file is still there; otherwise null.</summary>
    private string? StoredClip(int id)
        => _data.Clips.FirstOrDefault(c => c.Id == id) is { } clip && File.Exists(MediaPath(clip.Media)) ? MediaPath(clip.Media) : null;

    private long SizeOf(HubClip clip) => new FileInfo(MediaPath(clip.Media)) is { Exists: true } file ? file.Length : 0;

    private string MediaPath(string name) => Path.Combine(_folder, "media", name);

    private static string ContentType(string path)
        => ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";

    private void Append(string file, string line)
    {
        lock (_fileGate) File.AppendAllText(Path.Combine(_folder, file), line + Environment.NewLine);
    }

    private sealed class PendingSignIn(HubAccount account)
    {
        public HubAccount Account { get; } = account;
        public string? Code { get; set; }
    }

    private sealed record LoginBody(string Username, string Password, bool IsWebLogin);
    private sealed record PendingBody(string PendingToken);
    private sealed record VerifyBody(string PendingToken, string Code);
}
