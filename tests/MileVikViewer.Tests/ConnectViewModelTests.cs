using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Core.Storage;
using MileVik.Viewer.Services;
using MileVik.Viewer.ViewModels;

namespace MileVik.Viewer.Tests;

/// <summary>The sign-in screen's view model and HubSession, as the viewer joins them, against the Hub stand-in.</summary>
public class ConnectViewModelTests
{
    /// <summary>
    /// Each session the view model hands out is appended here, so the list's length counts
    /// successful sign-ins, including ones a test has since disposed.
    /// </summary>
    private readonly List<HubSession> _signedIn = [];

    /// <summary>A view model that has added the stand-in and stands at the sign-in step.</summary>
    private async Task<ConnectViewModel> AddedAsync(TestHub hub, AppServices services)
    {
        var vm = new ConnectViewModel(services, _signedIn.Add) { NewLabel = "Yard", NewAddress = $"https://127.0.0.1:{hub.Port}/" };
        await vm.AddHubCommand.ExecuteAsync(null);
        Assert.Equal(ConnectStep.SignIn, vm.Step);
        return vm;
    }

    /// <summary>A view model that has added the stand-in and signed in as the administrator, keeping the password.</summary>
    private async Task<ConnectViewModel> SignedInAsync(TestHub hub, AppServices services)
    {
        var vm = await AddedAsync(hub, services);
        await SignInAsync(vm, TestHub.Admin, TestHub.AdminPassword);
        return vm;
    }

    private static async Task SignInAsync(ConnectViewModel vm, string username, string password, bool keep = true)
    {
        (vm.Username, vm.Password, vm.KeepSignedIn) = (username, password, keep);
        await vm.SignInCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Add_hub_refuses_bad_duplicate_and_unreachable_addresses_and_saves_a_good_one()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        using var vm = new ConnectViewModel(services, _signedIn.Add);
        Assert.Equal(ConnectStep.AddHub, vm.Step);

        // Port 99999 is past 65535, the highest TCP port. It gets a different error from the
        // well-formed but unreachable address below.
        vm.NewAddress = "hub:99999";
        await vm.AddHubCommand.ExecuteAsync(null);
        Assert.StartsWith("Enter the Hub's address", vm.Error);
        vm.NewAddress = $"127.0.0.1:{TestHub.ClosedPort()}";
        await vm.AddHubCommand.ExecuteAsync(null);
        Assert.StartsWith($"Could not reach {vm.NewAddress}.", vm.Error);
        // Neither refused address is saved.
        Assert.Empty(vm.Hubs);

        using var added = await AddedAsync(hub, services);
        var saved = Assert.Single(new HubStore(Path.Combine(services.DataDirectory, "hubs.json")).Hubs);
        Assert.Equal(("Yard", "127.0.0.1", hub.Port), (saved.Label, saved.Host, saved.Port));
        // Adding a Hub pins its certificate, and removing it below drops the pin.
        Assert.NotNull(services.Pins.PinFor(hub.Endpoint.Key));

        added.ShowAddHubCommand.Execute(null);
        // The same host and port without the scheme and trailing slash still count as a duplicate.
        added.NewAddress = $"127.0.0.1:{hub.Port}";
        await added.AddHubCommand.ExecuteAsync(null);
        Assert.Equal("That Hub has already been added.", added.Error);

        added.RemoveHubCommand.Execute(added.Hubs[0]);
        Assert.Empty(new HubStore(Path.Combine(services.DataDirectory, "hubs.json")).Hubs);
        Assert.Null(services.Pins.PinFor(hub.Endpoint.Key));
        Assert.Equal(ConnectStep.AddHub, added.Step);
    }

    [Fact]
    public async Task Sign_in_shows_the_Hubs_message_then_keeps_the_session_and_password()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        using var vm = await AddedAsync(hub, services);

        await SignInAsync(vm, TestHub.Admin, "wrong");
        Assert.StartsWith("Sign-in failed — check your username and password.", vm.Error);
        Assert.Empty(_signedIn);

        await SignInAsync(vm, TestHub.Admin, TestHub.AdminPassword);
        using var session = Assert.Single(_signedIn);
        Assert.Equal(["back yard", "Driveway", "Front Gate"], session.Cameras.Select(c => c.Name));
        var saved = Assert.Single(new HubStore(Path.Combine(services.DataDirectory, "hubs.json")).Hubs);
        Assert.Equal(session.Api.Token, HubStore.Unprotect(saved.ProtectedToken));
        Assert.Equal(TestHub.AdminPassword, HubStore.Unprotect(saved.ProtectedPassword));
        Assert.Equal(saved.Id, services.Settings.LastHubId);
        // The field is cleared once the password has been saved in protected form.
        Assert.Equal("", vm.Password);
    }

    [Fact]
    public async Task Two_factor_sign_in_takes_the_emailed_code()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        using var vm = await AddedAsync(hub, services);

        await SignInAsync(vm, TestHub.Operator, TestHub.OperatorPassword, keep: false);
        Assert.Equal(ConnectStep.TwoFactor, vm.Step);
        await vm.EmailCodeCommand.ExecuteAsync(null);
        Assert.StartsWith("A code has been emailed", vm.Notice);

        // The emailed code is random, so this picks one that is sure to differ from it.
        vm.Code = hub.LastEmailedCode() == "123456" ? "654321" : "123456";
        await vm.VerifyCodeCommand.ExecuteAsync(null);
        Assert.Equal("That code is not right. Check it, or have a new one emailed.", vm.Error);
        Assert.Empty(_signedIn);

        vm.Code = hub.LastEmailedCode();
        await vm.VerifyCodeCommand.ExecuteAsync(null);
        using var session = Assert.Single(_signedIn);
        Assert.Equal("operator", session.Api.Identity!.Username);
        // The sign-in used keep: false, so no password is saved.
        Assert.Null(session.Hub.ProtectedPassword);
    }

    [Fact]
    public async Task Auto_connect_that_meets_two_factor_keeps_the_saved_password()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        using var vm = await AddedAsync(hub, services);
        await SignInAsync(vm, TestHub.Operator, TestHub.OperatorPassword);
        await vm.EmailCodeCommand.ExecuteAsync(null);
        vm.Code = hub.LastEmailedCode();
        await vm.VerifyCodeCommand.ExecuteAsync(null);
        // This first session is closed before the restart so that the auto-connect below starts on
        // its own.
        _signedIn[0].Dispose();

        // The restarted Hub refuses the saved token, so the saved password meets two-factor again.
        await hub.RestartAsync(newCertificate: false);
        using var again = new ConnectViewModel(services, _signedIn.Add);
        await again.AutoConnectAsync();
        Assert.Equal(ConnectStep.TwoFactor, again.Step);
        await again.EmailCodeCommand.ExecuteAsync(null);
        again.Code = hub.LastEmailedCode();
        await again.VerifyCodeCommand.ExecuteAsync(null);
        using var session = _signedIn[1];
        Assert.Equal(TestHub.OperatorPassword, HubStore.Unprotect(session.Hub.ProtectedPassword));
    }

    [Fact]
    public async Task Auto_connect_signs_in_with_the_saved_session_then_with_the_saved_password()
    {
        await using var hub = await TestHub.StartAsync();
        using (var services = hub.NewServices())
        using (await SignedInAsync(hub, services)) { }
        _signedIn[0].Dispose();
        // The second run must reuse this exact token with no password.
        var firstToken = _signedIn[0].Api.Token;

        using (var services = hub.NewServices())
        using (var vm = new ConnectViewModel(services, _signedIn.Add))
        {
            await vm.AutoConnectAsync();
            Assert.Equal(firstToken, _signedIn[^1].Api.Token);
            _signedIn[^1].Dispose();
        }

        // A restarted Hub signs with a new key, so the saved token is refused and the password is used.
        await hub.RestartAsync(newCertificate: false);
        using (var services = hub.NewServices())
        using (var vm = new ConnectViewModel(services, _signedIn.Add))
        {
            await vm.AutoConnectAsync();
            // A third session means the saved password signed in after the saved token was
            // refused, and the new token replaces the saved one.
            Assert.Equal(3, _signedIn.Count);
            Assert.NotEqual(firstToken, _signedIn[^1].Api.Token);
            Assert.Equal(_signedIn[^1].Api.Token, HubStore.Unprotect(Assert.Single(services.Hubs.Hubs).ProtectedToken));
            _signedIn[^1].Dispose();
        }
    }

    [Fact]
    public async Task A_changed_certificate_is_reported_until_the_new_one_is_trusted()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        // This second Hub's certificate never changes, so connecting to it succeeds between the
        // failing attempts.
        await using var other = await TestHub.StartAsync();
        using var vm = await SignedInAsync(hub, services);
        _signedIn[0].Dispose();
        vm.ShowAddHubCommand.Execute(null);
        vm.NewAddress = $"127.0.0.1:{other.Port}";
        await vm.AddHubCommand.ExecuteAsync(null);

        // The same endpoint with a new certificate no longer matches the pin taken when it was
        // added.
        await hub.RestartAsync(newCertificate: true);
        var saved = vm.Hubs[0];
        await vm.ConnectCommand.ExecuteAsync(saved);
        Assert.True(vm.CertificateProblem);
        Assert.EndsWith("If you know the Hub was reinstalled or replaced, you can trust its new certificate.", vm.Error);
        Assert.Contains(hub.Endpoint.Key, vm.Error);
        // Only the first sign-in so far, so the refused connect made no session.
        Assert.Single(_signedIn);

        // Another Hub, whose certificate never changed, takes the offer away with the error.
        await vm.ConnectCommand.ExecuteAsync(vm.Hubs[1]);
        Assert.False(vm.CertificateProblem);
        Assert.NotNull(services.Pins.PinFor(other.Endpoint.Key));
        await vm.ConnectCommand.ExecuteAsync(saved);
        Assert.True(vm.CertificateProblem);

        // Trusting replaces the pin for that Hub, so the next connect signs in.
        vm.TrustNewCertificateCommand.Execute(null);
        Assert.False(vm.CertificateProblem);
        await vm.ConnectCommand.ExecuteAsync(saved);
        Assert.Equal(2, _signedIn.Count);
        _signedIn[1].Dispose();
    }

    [Fact]
    public async Task Session_renews_a_refused_token_once_with_the_saved_password_else_expires_once()
    {
        await using var hub = await TestHub.StartAsync();
        using var services = hub.NewServices();
        using var vm = await SignedInAsync(hub, services);
        using var session = _signedIn[0];
        var expired = 0;
        session.SessionExpired += () => expired++;

        // A token the Hub refuses makes CallAsync sign in again with the saved password, retry,
        // and save the new token.
        session.Api.SetToken("refused.by.hub");
        Assert.NotEmpty(await session.CallAsync(a => a.GetCamerasAsync()));
        Assert.NotEqual("refused.by.hub", session.Api.Token);
        Assert.Equal(session.Api.Token, HubStore.Unprotect(session.Hub.ProtectedToken));

        // Without a saved password the token cannot be renewed. The refused call throws 401, and a
        // second refused call does not raise SessionExpired again.
        session.Hub.ProtectedPassword = null;
        session.Api.SetToken("refused.again");
        Assert.True((await Assert.ThrowsAsync<HubApiException>(() => session.CallAsync(a => a.GetCamerasAsync()))).IsUnauthorized);
        await Assert.ThrowsAsync<HubApiException>(() => session.CallAsync(a => a.GetLayoutAsync()));
        Assert.Equal(1, expired);
    }
}
