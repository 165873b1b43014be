/*
 * Talks to one Hub over HTTPS. Every REST call goes through SendAsync on a single HttpClient, and
 * both that client and each live socket send TLS handshakes to the PinningValidator, so a pin
 * mismatch surfaces as CertificateMismatchException rather than a generic failure. Sign-in stores
 * the bearer token through SetToken, which also installs it as the default Authorization header
 * that later calls rely on; OpenLiveSocketAsync refuses to run before a token exists.
 * EnsureSuccessAsync turns non-success responses into HubApiException, preferring a message from
 * the JSON body. Clip playback and export wait only for headers and then stream the body.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using MileVik.Viewer.Core.Security;

namespace MileVik.Viewer.Core.Api;

/// <summary>
/// The Hub REST + live-stream client: cookieless JWT bearer auth, certificate pinning
/// at the TLS layer, and streaming (never buffered) downloads.
/// </summary>
public sealed class HubApiClient : IDisposable
{
    public HubEndpoint Endpoint { get; }

    /// <summary>The current bearer token — <c>null</c> until a sign-in succeeds.</summary>
    public string? Token { get; private set; }

    /// <summary>
    /// Re-parsed from Token on every read, so it is null before sign-in and follows each SetToken
    /// call; JwtInfo only decodes the payload.
    /// </summary>
    public JwtInfo? Identity => JwtInfo.TryParse(Token);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for every request
    /// and response body sent or read here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Shared by the HTTP handler and every live socket; SendAsync and OpenLiveSocketAsync read its
    /// LastHandshakeMismatched flag after a failed connection to tell a pin mismatch from other
    /// errors.
    /// </summary>
    private readonly PinningValidator _pinning;

    public HubApiClient(HubEndpoint endpoint, CertificatePinStore pins)
    {
        Endpoint = endpoint;
        // Bound to this endpoint's host and port, so the pin that is checked is the one for this
        // host:port.
        _pinning = new PinningValidator(pins, endpoint.Host, endpoint.Port);

        // Connections must open within ten seconds and are recycled after five minutes; the
        // pinning validator decides each TLS handshake, receiving the certificate and the
        // platform's policy errors.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, errors) => _pinning.Validate(cert, errors) },
        };

        // No client-wide timeout, because exports and clip streams can run for a long time;
        // callers bound requests with cancellation tokens instead, as CheckReachableAsync does
        // with its ten-second linked source.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = endpoint.BaseUri,
            Timeout = Timeout.InfiniteTimeSpan, // per-request; streams must outlive this
        };
    }

    public void SetToken(string? token)
    {
        Token = token;
        // Passing null clears both the stored token and the header, so later requests go out
        // unauthenticated.
        _http.DefaultRequestHeaders.Authorization = token is null
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>A changed fingerprint that the viewer confirmed means the Hub reinstalled on the same host:port.</summary>
    public void ResetTrust() => _pinning.ForgetPin();

    /// <summary>Is anything listening there and serving HTTPS? No authentication involved.</summary>
    public async Task<bool> CheckReachableAsync(CancellationToken ct = default)
    {
        // A pin mismatch is rethrown so the caller can ask the operator; connection failures and
        // the ten-second timeout (TaskCanceledException) report false.
        try
        {
            // The linked source keeps the caller's token working while CancelAfter adds a
            // ten-second ceiling.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            // The status code is never checked, so any HTTP answer counts as reachable, including
            // a 404 at the root.
            using var r = await SendAsync(new HttpRequestMessage(HttpMethod.Get, "/"), HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            return true;
        }
        catch (CertificateMismatchException) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>Sign in. For a 2FA account, complete the sign-in with <see cref="VerifyTwoFactorAsync"/>.</summary>
    public async Task<LoginResponse> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/login")
        {
            Content = JsonContent.Create(new LoginRequest(username, password, true), options: Json),
        };
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // 401 is handled before EnsureSuccessAsync, which would otherwise report a session-expired
        // message that makes no sense for a first sign-in.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new HubApiException((int)response.StatusCode,
                "Sign-in failed — check your username and password. Accounts with the User role can only sign in at the Hub itself.");
        }
        await EnsureSuccessAsync(response, "Sign-in failed", ct).ConfigureAwait(false);

        var result = await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct).ConfigureAwait(false)
            ?? throw new HubApiException(0, "The Hub sent an empty sign-in response.");
        // For a 2FA account the token stays unset until VerifyTwoFactorAsync succeeds.
        if (!result.RequiresTwoFactor) SetToken(result.Token);
        return result;
    }

    /// <summary>Finish a sign-in that returned <see cref="LoginResponse.RequiresTwoFactor"/>.</summary>
    public async Task VerifyTwoFactorAsync(string pendingToken, string code, CancellationToken ct = default)
    {
        // The code is trimmed so whitespace picked up when pasting is not sent.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/2fa/verify")
        {
            Content = JsonContent.Create(new TwoFactorVerifyRequest(pendingToken, code.Trim()), options: Json),
        };
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Verification failed", ct).ConfigureAwait(false);

        var result = await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct).ConfigureAwait(false);
        // Unlike LoginAsync, a null body or empty token is an error here, since this step must end
        // with a session.
        if (string.IsNullOrEmpty(result?.Token)) throw new HubApiException(0, "The Hub did not return a session.");
        SetToken(result.Token);
    }

    /// <summary>Emails a one-time code to the pending login's inbox.</summary>
    public async Task SendTwoFactorEmailCodeAsync(string pendingToken, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/auth/2fa/email-code")
        {
            Content = JsonContent.Create(new TwoFactorEmailCodeRequest(pendingToken), options: Json),
        };
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Could not send the code", ct).ConfigureAwait(false);
    }

    public Task<List<CameraInfo>> GetCamerasAsync(CancellationToken ct = default)
        => GetJsonAsync<List<CameraInfo>>("api/cameras", "Could not load cameras", ct);

    public Task<HubLayout> GetLayoutAsync(CancellationToken ct = default)
        => GetJsonAsync<HubLayout>("api/layout", "Could not load the Hub layout", ct);

    /// <summary>
    /// Both bounds use the round-trip "o" format and are escaped, so a '+' in an offset is not read
    /// as a space in the query string.
    /// </summary>
    public Task<List<ClipInfo>> GetClipsAsync(int cameraId, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default)
        => GetJsonAsync<List<ClipInfo>>(
            $"api/cameras/{cameraId}/clips?start={Iso(start)}&end={Iso(end)}", "Could not load recordings", ct);

    /// <summary>Search for stored clips. <paramref name="type"/> is <c>date</c>, <c>text</c>, or <c>camera</c>.</summary>
    public Task<List<SearchClipInfo>> SearchAsync(
        string type, string value, DateTimeOffset start, DateTimeOffset end, CancellationToken ct = default)
        => GetJsonAsync<List<SearchClipInfo>>(
            $"api/playback/search?type={Uri.EscapeDataString(type)}&value={Uri.EscapeDataString(value)}&start={Iso(start)}&end={Iso(end)}",
            "Search failed", ct);

    /// <summary>
    /// Start playing a stored clip. The caller owns the returned response and must
    /// dispose it. A 416 (range not satisfiable) response is returned rather than thrown.
    /// </summary>
    public async Task<HttpResponseMessage> OpenClipStreamAsync(int clipId, RangeHeaderValue? range, CancellationToken ct = default)
    {
        // A null range asks for the whole clip.
        var r = new HttpRequestMessage(HttpMethod.Get, $"api/clips/{clipId}/stream") { Headers = { Range = range } };
        var response = await SendAsync(r, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A 416 is passed through so the caller can react to an unsatisfiable range; any other
        // failure disposes the response, and EnsureSuccessAsync always throws for a non-success
        // status, so only successes or 416 reach the return.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            using (response) await EnsureSuccessAsync(response, "Could not play this recording", ct).ConfigureAwait(false);
        }
        return response;
    }

    /// <summary>
    /// Download the sealed export into <paramref name="destinationFolder"/>, streamed
    /// straight to disk — memory stays flat at any size. Reports 0..1 through
    /// <paramref name="progress"/> (indeterminate when the Hub cannot size the file).
    /// </summary>
    public async Task<ExportResult> DownloadClipExportAsync(
        int clipId, string destinationFolder, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/clips/{clipId}/export");
        using var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "Could not download this recording", ct).ConfigureAwait(false);

        var disposition = response.Content.Headers.ContentDisposition;
        // Name order: filename* first, then the plain filename with quotes stripped, then a
        // fallback; clip 42 without the header becomes clip-42.mkv.
        var fileName = disposition?.FileNameStar ?? disposition?.FileName?.Trim('"') ?? $"clip-{clipId}.mkv";
        var invalid = Path.GetInvalidFileNameChars();
        // Each character invalid in a file name becomes '_', so a/b.mkv is saved as a_b.mkv.
        fileName = string.Concat(fileName.Select(c => invalid.Contains(c) ? '_' : c));
        Directory.CreateDirectory(destinationFolder);

        // UniquePath picks a free name once, before any bytes are written.
        var final = UniquePath(Path.Combine(destinationFolder, fileName));
        var partial = final + ".part"; // never leave a truncated file under the final name
        // A missing or zero length gives no intermediate progress; only the final 1 is reported.
        var total = response.Content.Headers.ContentLength;
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = File.Create(partial);
            var buffer = new byte[128 * 1024];
            long written = 0;
            // Reports are throttled to at most one per 100 ms; 64 MiB written of 256 MiB reports
            // 0.25.
            var sinceReport = System.Diagnostics.Stopwatch.StartNew();
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                written += read;
                if (total is > 0 && sinceReport.ElapsedMilliseconds >= 100)
                {
                    progress?.Report((double)written / total.Value);
                    sinceReport.Restart();
                }
            }
            progress?.Report(1);
            // Closed before the move so the data is flushed and the handle released; the later
            // await-using disposal then does nothing further.
            await target.DisposeAsync();
            File.Move(partial, final);
        }
        catch
        {
            // Covers cancellation and read or write errors: the partial file is removed, only an
            // IOException from the delete is swallowed, and the original exception propagates.
            try { File.Delete(partial); } catch (IOException) { }
            throw;
        }

        // The hash and audit id come from response headers; either is null when the Hub omits it.
        return new ExportResult(
            final,
            Header(response, "X-Milevik-Export-Sha256"),
            Header(response, "X-Milevik-Export-Audit-Id"));
    }

    /// <summary>
    /// Open the live-view websocket. The caller owns the socket and must dispose it.
    /// </summary>
    public async Task<ClientWebSocket> OpenLiveSocketAsync(int cameraId, bool mainStream, CancellationToken ct = default)
    {
        // The socket does not go through _http, so it lacks the default Authorization header; the
        // token travels in the query instead.
        if (Token is null) throw new InvalidOperationException("Not signed in.");

        var socket = new ClientWebSocket();
        // The socket makes its own TLS connection and needs the same pinning check as the HTTP
        // handler.
        socket.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) => _pinning.Validate(cert, errors);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

        var builder = new UriBuilder(Endpoint.BaseUri)
        {
            Scheme = "wss",
            Path = $"api/cameras/{cameraId}/stream.ws",
            Query = "token=" + Uri.EscapeDataString(Token) + (mainStream ? "&main=1" : ""),
        };
        try
        {
            await socket.ConnectAsync(builder.Uri, ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            // Connection failures are checked against the validator's flag so a pin mismatch is
            // reported the same way SendAsync reports it.
            if (_pinning.LastHandshakeMismatched) throw new CertificateMismatchException(Endpoint.Key);
            throw;
        }
    }

    // ----------------------------------------------------------------- internals

    private static string Iso(DateTimeOffset t) => Uri.EscapeDataString(t.ToString("o"));

    /// <summary>
    /// A null JSON body becomes a HubApiException carrying the caller's failure text.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(string path, string failure, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        await EnsureSuccessAsync(response, failure, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false)
            ?? throw new HubApiException(0, failure + ": the Hub sent an empty response.");
    }

    /// <summary>
    /// HttpClient reports certificate rejection as a generic request exception; decide
    /// whether that was specifically a pin mismatch so the UI can ask the operator.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option, CancellationToken ct)
    {
        // Only an HttpRequestException raised while the mismatch flag is set is translated;
        // cancellations and other errors pass through unchanged.
        try
        {
            return await _http.SendAsync(request, option, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) when (_pinning.LastHandshakeMismatched)
        {
            throw new CertificateMismatchException(Endpoint.Key);
        }
    }

    /// <summary>
    /// An empty or non-JSON body throws JsonException, which is caught, leaving detail null. 401
    /// always gets the session message; other codes prefer the body's message or error field, so a
    /// 500 with no body in GetCamerasAsync reads "Could not load cameras (HTTP 500).".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, string failure, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;

        string? detail = null;
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                detail = doc.RootElement.TryGetProperty("message", out var m) ? m.GetString()
                       : doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            }
        }
        catch (JsonException) { }

        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Your session has expired — please sign in again.",
            HttpStatusCode.Forbidden => detail ?? "Your account is not permitted to do that.",
            _ => detail ?? $"{failure} (HTTP {(int)response.StatusCode}).",
        };
        throw new HubApiException((int)response.StatusCode, message);
    }

    /// <summary>
    /// Only the first value of a repeated header is used.
    /// </summary>
    private static string? Header(HttpResponseMessage r, string name)
        => r.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// When clip.mkv exists, tries clip (2).mkv, clip (3).mkv and so on until a name is free.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Also disposes the handler; sockets from OpenLiveSocketAsync belong to their callers.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
