/*
 * Runs HubApiClient end to end against a TestHub served over TLS on loopback, with each test
 * starting its own hub under await using so the server and its temporary folder go away
 * afterwards. The tests cover certificate pinning, sign-in with and without a second factor, data
 * queries, refusals for missing sessions or permissions, ranged clip streaming, export downloads
 * and live frames over a WebSocket. Clients come from hub.Client(), which shares the hub's pin
 * store, or from SignedInClientAsync, which signs in as the admin account unless told otherwise.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Core.Live;
using MileVik.Viewer.Core.Security;

namespace MileVik.Viewer.Tests;

/// <summary>HubApiClient against the Hub stand-in over real TLS.</summary>
public class HubApiClientTests
{
    /// <summary>
    /// Fixed UTC midnight that every query window below starts from; the sample clips and the
    /// expected export file names are tied to it, so moving it changes which clips fall in each
    /// window.
    /// </summary>
    private static readonly DateTimeOffset Day1 = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public async Task Trust_on_first_use_pins_then_refuses_a_new_certificate_until_reset()
    {
        await using var hub = await TestHub.StartAsync();
        // Every client from hub.Client() shares one pin store in the hub's folder, so the pin
        // recorded here is what the later clients check against.
        using (var api = hub.Client())
        {
            Assert.True(await api.CheckReachableAsync());
            // The first successful contact records a pin under the endpoint's key, which needs no
            // prior entry.
            Assert.NotNull(hub.Pins.PinFor(hub.Endpoint.Key));
        }

        // The restart keeps the port and the existing hub.pfx, so the certificate is unchanged and
        // the stored pin still matches.
        await hub.RestartAsync(newCertificate: false);
        using (var api = hub.Client())
            Assert.True(await api.CheckReachableAsync());

        // Deleting hub.pfx before the restart makes the hub come back with a different
        // certificate, which no longer matches the pin.
        await hub.RestartAsync(newCertificate: true);
        using (var api = hub.Client())
        {
            // A mismatch is raised as an exception carrying the hub key, unlike a closed port,
            // which reads as false.
            var ex = await Assert.ThrowsAsync<CertificateMismatchException>(() => api.CheckReachableAsync());
            Assert.Equal(hub.Endpoint.Key, ex.HubKey);
            // Sign-in is refused the same way, not only the reachability probe.
            await Assert.ThrowsAsync<CertificateMismatchException>(() => api.LoginAsync(TestHub.Admin, TestHub.AdminPassword));

            // ResetTrust drops the pin, so the next contact pins the new certificate afresh and
            // sign-in works again.
            api.ResetTrust();
            Assert.True(await api.CheckReachableAsync());
            await api.LoginAsync(TestHub.Admin, TestHub.AdminPassword);
            Assert.NotNull(api.Token);
        }
    }

    [Fact]
    public async Task A_closed_port_reads_as_unreachable()
    {
        using var dir = new TempFolder();
        // ClosedPort bound a port and released it, so nothing is listening there when the client
        // connects.
        using var api = new HubApiClient(new HubEndpoint("127.0.0.1", TestHub.ClosedPort()), new CertificatePinStore(dir.File("pins.json")));
        // A refused connection comes back as false, not as an exception.
        Assert.False(await api.CheckReachableAsync());
    }

    [Fact]
    public async Task Sign_in_sets_the_token_and_refuses_wrong_passwords_and_User_accounts()
    {
        await using var hub = await TestHub.StartAsync();
        using var api = hub.Client();

        // A wrong password surfaces as an unauthorized HubApiException; StartsWith lets the
        // message carry more text after the fixed wording.
        var wrong = await Assert.ThrowsAsync<HubApiException>(() => api.LoginAsync(TestHub.Admin, "nope"));
        Assert.True(wrong.IsUnauthorized);
        Assert.StartsWith("Sign-in failed — check your username and password.", wrong.Message);
        // Correct credentials for a User-role account are refused as unauthorized too.
        var user = await Assert.ThrowsAsync<HubApiException>(() => api.LoginAsync("resident", "hub-user-4"));
        Assert.True(user.IsUnauthorized);
        // Failed attempts leave no session token on the client.
        Assert.Null(api.Token);

        var login = await api.LoginAsync(TestHub.Admin, TestHub.AdminPassword);
        Assert.False(login.RequiresTwoFactor);
        Assert.Equal(login.Token, api.Token);
        // The identity is read from the returned token, giving the user name and role.
        Assert.Equal(("admin", "Administrator"), (api.Identity!.Username, api.Identity.Role));
        Assert.False(api.Identity.IsExpired());
    }

    [Fact]
    public async Task Two_factor_sign_in_needs_the_emailed_code()
    {
        await using var hub = await TestHub.StartAsync();
        using var api = hub.Client();

        // This account needs a second factor, so sign-in yields a pending token and sets no
        // session token.
        var login = await api.LoginAsync(TestHub.Operator, TestHub.OperatorPassword);
        Assert.True(login.RequiresTwoFactor);
        Assert.Null(api.Token);

        await api.SendTwoFactorEmailCodeAsync(login.PendingToken!);
        // Sending a code makes the hub append a line to its outbox, and LastEmailedCode takes the
        // last six characters of the last line.
        var code = hub.LastEmailedCode();
        // Picks a code that surely differs from the real one: 111111 if the real code is 000000,
        // otherwise 000000.
        var wrong = await Assert.ThrowsAsync<HubApiException>(() => api.VerifyTwoFactorAsync(login.PendingToken!, code == "000000" ? "111111" : "000000"));
        // A wrong code is a 400 with its own message, not a 401, and it still leaves the token
        // unset.
        Assert.Equal((400, "That code is not right. Check it, or have a new one emailed."), (wrong.StatusCode, wrong.Message));
        Assert.Null(api.Token);
        // An unknown pending token is refused as unauthorized.
        var unknown = await Assert.ThrowsAsync<HubApiException>(() => api.SendTwoFactorEmailCodeAsync("unknown"));
        Assert.True(unknown.IsUnauthorized);

        // The padded code still verifies, so surrounding whitespace is tolerated.
        await api.VerifyTwoFactorAsync(login.PendingToken!, $" {code} ");
        Assert.Equal("operator", api.Identity!.Username);
        Assert.NotEmpty(await api.GetCamerasAsync());
    }

    [Fact]
    public async Task Data_calls_answer_from_the_Hub_data()
    {
        await using var hub = await TestHub.StartAsync();
        using var api = await hub.SignedInClientAsync();

        var cameras = await api.GetCamerasAsync();
        // The sample data holds four cameras, and camera 4 is disabled but still listed.
        Assert.Equal([1, 2, 3, 4], cameras.Select(c => c.Id));
        Assert.False(cameras.Single(c => c.Id == 4).Enabled);
        Assert.Equal("Front Gate", cameras[0].ToString());

        var layout = await api.GetLayoutAsync();
        Assert.Equal("2x2", layout.Layout);
        // A 2x2 layout gives four slots, and the last one holds 0.
        Assert.Equal([1, 2, 3, 0], layout.SlotCameraIds);

        var day = await api.GetClipsAsync(1, Day1, Day1.AddDays(1));
        Assert.Equal([101, 102], day.Select(c => c.Id));
        Assert.Equal(TimeSpan.FromSeconds(4), day[0].Duration);
        // The reported size must equal the length of the media file on disk.
        Assert.Equal(new FileInfo(hub.Media("yard.mp4")).Length, day[0].FileSizeBytes);
        // Clip 101 starts at 08:15:00 and lasts 4 s, ending at 08:15:04; a window opening at
        // 08:15:02 still returns it, so clips that overlap the window count, not only those
        // starting inside it.
        var morning = await api.GetClipsAsync(1, Day1.AddHours(8).AddMinutes(15).AddSeconds(2), Day1.AddHours(9));
        Assert.Equal(101, Assert.Single(morning).Id);
        var purged = Assert.Single(await api.GetClipsAsync(2, Day1.AddDays(1), Day1.AddDays(2)));
        // A clip whose media is gone is still listed, but it is marked neither local nor playable.
        Assert.False(purged.IsAvailableLocally || purged.IsPlayable);

        // "*" matches any plate, and the results come back in id order across cameras.
        var anyPlate = await api.SearchAsync("plate", "*", Day1, Day1.AddDays(2));
        Assert.Equal([101, 103, 105], anyPlate.Select(c => c.Id));
        var plate = await api.SearchAsync("plate", "ab12", Day1, Day1.AddDays(2));
        // The camera names come back as stored in the Hub data.
        Assert.Equal([(101, "Front Gate"), (105, "back yard")], plate.Select(c => (c.Id, c.CameraName)));
        // The upper-case partial query finds the detected name, so person search is
        // case-insensitive and partial.
        var person = Assert.Single(await api.SearchAsync("person", "ALICE", Day1, Day1.AddDays(2)));
        Assert.Equal(("Alice Jones", 1), (person.DetectedPersonName, person.CameraId));
        // The same person searched on the second day finds nothing, so the window filters person
        // results too.
        Assert.Empty(await api.SearchAsync("person", "alice", Day1.AddDays(1), Day1.AddDays(2)));
        // An unknown search type is a 400.
        var badType = await Assert.ThrowsAsync<HubApiException>(() => api.SearchAsync("colour", "red", Day1, Day1.AddDays(1)));
        Assert.Equal(400, badType.StatusCode);
    }

    [Fact]
    public async Task Calls_without_a_valid_session_or_permission_are_refused()
    {
        await using var hub = await TestHub.StartAsync();
        using var anonymous = hub.Client();
        // A client that never signed in is refused as unauthorized.
        Assert.True((await Assert.ThrowsAsync<HubApiException>(() => anonymous.GetCamerasAsync())).IsUnauthorized);

        using var guard = await hub.SignedInClientAsync(TestHub.Guard, TestHub.GuardPassword);
        Assert.NotEmpty(await guard.GetCamerasAsync());
        // The guard account may list cameras but is refused clips with a 403-style forbidden error
        // and its message.
        var forbidden = await Assert.ThrowsAsync<HubApiException>(() => guard.GetClipsAsync(1, Day1, Day1.AddDays(1)));
        Assert.True(forbidden.IsForbidden);
        Assert.Equal("Your account is not allowed to play back recordings.", forbidden.Message);
        // The decoded identity agrees with the hub's refusal.
        Assert.False(guard.Identity!.CanPlayback);

        // A second hub whose hub.json is edited before start, so tokens have a lifetime of zero
        // and are already expired when used.
        await using var shortLived = await TestHub.StartAsync(data => data["tokenLifetimeMinutes"] = 0);
        using var expired = await shortLived.SignedInClientAsync();
        var ex = await Assert.ThrowsAsync<HubApiException>(() => expired.GetLayoutAsync());
        Assert.True(ex.IsUnauthorized);
        // Expiry has its own message, distinct from the bad-credentials one.
        Assert.Equal("Your session has expired — please sign in again.", ex.Message);
    }

    [Fact]
    public async Task Clip_stream_serves_whole_ranges_and_returns_416()
    {
        await using var hub = await TestHub.StartAsync();
        using var api = await hub.SignedInClientAsync();
        var file = await File.ReadAllBytesAsync(hub.Media("yard.mp4"));

        // With no range the whole file comes back with 200.
        using (var whole = await api.OpenClipStreamAsync(101, null))
        {
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            Assert.Equal(file, await whole.Content.ReadAsByteArrayAsync());
        }
        // The range 100-199 is inclusive, so 100 bytes come back, matching file[100..200] whose
        // end is exclusive, and Content-Range reports the total length.
        using (var part = await api.OpenClipStreamAsync(101, new RangeHeaderValue(100, 199)))
        {
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.Equal(file[100..200], await part.Content.ReadAsByteArrayAsync());
            Assert.Equal($"bytes 100-199/{file.Length}", part.Content.Headers.ContentRange!.ToString());
        }
        // A range starting past the end is returned as a 416 response rather than thrown, unlike
        // the 404 below.
        using (var beyond = await api.OpenClipStreamAsync(101, new RangeHeaderValue(file.Length + 10, null)))
            Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, beyond.StatusCode);

        // Clip 104 has no media, so opening it throws with 404.
        var gone = await Assert.ThrowsAsync<HubApiException>(() => api.OpenClipStreamAsync(104, null));
        Assert.Equal(404, gone.StatusCode);
    }

    [Fact]
    public async Task Export_download_is_streamed_to_a_unique_file_with_its_hash_and_audit_id()
    {
        await using var hub = await TestHub.StartAsync();
        using var api = await hub.SignedInClientAsync();
        // The test does not create this folder; the download has to create it.
        var folder = hub.Folder.File("downloads");
        // Captures reports synchronously so the last value can be read right after the await.
        var progress = new ProgressRecorder();

        var first = await api.DownloadClipExportAsync(101, folder, progress);
        // The same clip exported twice: the second file gets a " (2)" suffix and its own audit id.
        var second = await api.DownloadClipExportAsync(101, folder);

        var bytes = await File.ReadAllBytesAsync(first.FilePath);
        Assert.Equal(await File.ReadAllBytesAsync(hub.Media("yard.mp4")), bytes);
        // The reported hash is the lower-case hex SHA-256 of the bytes written.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), first.Sha256Hex);
        // The hub logs each export under the audit id it returns.
        Assert.Contains($"audit {first.AuditId}", await File.ReadAllTextAsync(Path.Combine(hub.DataFolder, "audit.log")));
        Assert.NotEqual(first.AuditId, second.AuditId);
        Assert.Equal("clip-101-20261201-081500.mp4", Path.GetFileName(first.FilePath));
        Assert.Equal("clip-101-20261201-081500 (2).mp4", Path.GetFileName(second.FilePath));
        // The last progress report is 1, marking completion.
        Assert.Equal(1, progress.Values[^1]);
        // No *.part file is left behind once the downloads finish.
        Assert.Empty(Directory.GetFiles(folder, "*.part"));

        await Assert.ThrowsAsync<HubApiException>(() => api.DownloadClipExportAsync(104, folder));
        // The failed export adds no file, so the folder still holds the two from above.
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public async Task Live_socket_yields_the_camera_frames_and_refuses_a_bad_token()
    {
        await using var hub = await TestHub.StartAsync();
        using var api = await hub.SignedInClientAsync();
        // Bounds the socket reads so a stalled stream fails the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        using (var socket = await api.OpenLiveSocketAsync(2, mainStream: true, cts.Token))
        {
            var frames = new List<byte[]>();
            await foreach (var frame in LiveFrameReader.ReadFramesAsync(socket, cts.Token))
                if (frames.Count < 3) frames.Add(frame); else break;
            byte[] frame2 = File.ReadAllBytes(hub.Media("frame2.jpg")), frame3 = File.ReadAllBytes(hub.Media("frame3.jpg"));
            // Camera 2's frames cycle through frame2, frame3, frame2 from the sample media.
            Assert.Equal([frame2, frame3, frame2], frames);
        }

        // SetToken replaces the token as given, so appending a character yields a token the hub
        // rejects.
        api.SetToken(api.Token + "x");
        var refused = await Assert.ThrowsAsync<WebSocketException>(() => api.OpenLiveSocketAsync(2, false, cts.Token));
        // The refusal surfaces as a WebSocketException whose message includes the 401 status.
        Assert.Contains("401", refused.Message);
    }

    /// <summary>Records each report as it is made, unlike Progress, which posts them later.</summary>
    private sealed class ProgressRecorder : IProgress<double>
    {
        /// <summary>
        /// Keeps values in call order; the export test reads the last one.
        /// </summary>
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }
}
