/*
 * Drives the connection window through its steps: picking a saved Hub, adding one, signing in and
 * entering a two-factor code. Connecting builds a HubApiClient in _api and tries a saved token
 * first, then a remembered password, then a reachability check before asking for credentials.
 * Typed sign-ins and code checks both end in CompleteAsync, which loads cameras, persists the
 * token and last Hub id, hands the client to a new HubSession and calls the sign-in callback.
 * AutoConnectAsync retries an unreachable last-used Hub until a user action or Dispose cancels it
 * through _autoCts. The async commands return early while IsBusy is set.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Core.Security;
using MileVik.Viewer.Core.Storage;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.ViewModels;

/// <summary>
/// Finds a Hub, vouches for its certificate, and signs in.
///
/// <para>
/// The happy path is: this PC remembers the session or the password for the
/// Hub, so opening the window logs straight in.
/// </para>
/// </summary>
public sealed partial class ConnectViewModel : ObservableObject, IDisposable
{
    /// <summary>How long to wait between attempts to reach a Hub that is down.</summary>
    private static readonly TimeSpan AutoRetryDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Supplies the saved Hub store, the certificate pins and the settings that this view model
    /// reads and writes.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Receives the new session once sign-in completes; after that call this view model no longer
    /// holds the client.
    /// </summary>
    private readonly Action<HubSession> _onSignedIn;

    /// <summary>
    /// Client for the Hub being connected to. Each connect attempt disposes and replaces it, and
    /// CompleteAsync clears it without disposing because the session takes it over.
    /// </summary>
    private HubApiClient? _api;
    /// <summary>
    /// Set when a login answers that two-factor is required; VerifyCodeAsync and EmailCodeAsync do
    /// nothing while it is null.
    /// </summary>
    private string? _pendingToken;
    /// <summary>
    /// Cancels the auto-connect retry loop; StopAutoConnect cancels it and drops the reference.
    /// </summary>
    private CancellationTokenSource? _autoCts;

    /// <summary>
    /// Every change also raises notifications for the four step flags, so the view can switch
    /// panels.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHubsStep), nameof(IsAddStep), nameof(IsSignInStep), nameof(IsTwoFactorStep))]
    private ConnectStep _step;

    [ObservableProperty]
    private SavedHub? _selectedHub;

    [ObservableProperty] private string _newLabel = "";
    [ObservableProperty] private string _newAddress = "";

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _code = "";
    [ObservableProperty] private bool _keepSignedIn;

    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIdle))] private bool _isBusy;

    /// <summary>True when the failure was a certificate mismatch, which offers a way out.</summary>
    [ObservableProperty] private bool _certificateProblem;

    /// <summary>
    /// Mirror of the store's list; adding and removing Hubs updates both the store and this
    /// collection.
    /// </summary>
    public ObservableCollection<SavedHub> Hubs { get; } = [];

    public ConnectViewModel(AppServices services, Action<HubSession> onSignedIn, string? notice = null)
    {
        _services = services;
        _onSignedIn = onSignedIn;
        // Assigning the backing field skips the change notification.
        _notice = notice ?? "";

        foreach (var hub in services.Hubs.Hubs)
            Hubs.Add(hub);

        // An empty store starts on the add step, so a first run asks for an address straight away.
        _step = Hubs.Count > 0 ? ConnectStep.Hubs : ConnectStep.AddHub;
    }

    public bool IsHubsStep => Step == ConnectStep.Hubs;
    public bool IsAddStep => Step == ConnectStep.AddHub;
    public bool IsSignInStep => Step == ConnectStep.SignIn;
    public bool IsTwoFactorStep => Step == ConnectStep.TwoFactor;
    public bool IsIdle => !IsBusy;
    /// <summary>
    /// Computed from Hubs and not raised automatically, so BackToHubs and RemoveHub raise it by
    /// hand.
    /// </summary>
    public bool CanCancelAdd => Hubs.Count > 0;

    /// <summary>
    /// Opens the Hub the viewer last connected to, if it is still in the list.
    /// Leaves the list in place on failure so another Hub can be chosen.
    /// </summary>
    public async Task AutoConnectAsync()
    {
        var lastHubId = _services.Settings.LastHubId;
        var hub = lastHubId is { } id
            ? Hubs.FirstOrDefault(h => h.Id == id)
            : null;

        // With neither a saved session nor a silent sign-in, an attempt could only end in a
        // sign-in prompt, so the list is left showing.
        if (hub is null || (!hub.HasSession && !hub.CanSignInSilently))
            return;

        // The local copy keeps this loop bound to its own source even after StopAutoConnect nulls
        // the field.
        var cts = _autoCts = new CancellationTokenSource();
        SelectedHub = hub;

        while (!cts.IsCancellationRequested)
        {
            var outcome = await TryOpenSavedSessionAsync(hub, cts.Token);
            // Any other outcome ends the loop: signed in, sign-in or two-factor step shown, or an
            // error displayed.
            if (outcome != SessionOutcome.Unreachable)
                return;

            Error = "";
            Notice = "Waiting for " + hub.Label + "…";
            // Cancelling during the wait ends the loop quietly; a cancel during an attempt is
            // caught by the loop condition.
            try { await Task.Delay(AutoRetryDelay, cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void StopAutoConnect()
    {
        _autoCts?.Cancel();
        _autoCts = null;
    }

    /// <summary>
    /// Only Unreachable makes auto-connect retry or makes ConnectAsync show its address message.
    /// </summary>
    private enum SessionOutcome { SignedIn, NeedsSignIn, Unreachable }

    [RelayCommand]
    private async Task ConnectAsync(SavedHub hub)
    {
        if (hub is null || IsBusy) return;

        // A manual choice takes over from any auto-connect retry loop.
        StopAutoConnect();
        SelectedHub = hub;
        Error = "";
        Notice = "";
        CertificateProblem = false;

        if (await TryOpenSavedSessionAsync(hub, CancellationToken.None) == SessionOutcome.Unreachable)
            Error = $"Could not reach {hub.Label} ({hub.Host}:{hub.Port}). Check the address and that this PC can see the Hub.";
    }

    /// <summary>
    /// Tries the saved token, then the remembered password, then only checks reachability, so a Hub
    /// that is down is told apart from one that needs credentials.
    /// </summary>
    private async Task<SessionOutcome> TryOpenSavedSessionAsync(SavedHub hub, CancellationToken ct)
    {
        IsBusy = true;
        try
        {
            DisposeApi();
            _api = new HubApiClient(new HubEndpoint(hub.Host, hub.Port), _services.Pins);
            // Pre-fills the sign-in form in case the attempt ends there.
            Username = hub.Username ?? "";

            var saved = HubStore.Unprotect(hub.ProtectedToken);
            if (saved is not null)
            {
                _api.SetToken(saved);
                // Proceeds when Identity is null or not expired; only a token known to be expired
                // skips the request.
                if (_api.Identity?.IsExpired() != true)
                {
                    try
                    {
                        // An unauthorized rejection of the token is swallowed and falls through to
                        // the password path; other exceptions reach the outer handlers.
                        if (await CompleteAsync(hub, _api, ct))
                            return SessionOutcome.SignedIn;
                    }
                    catch (HubApiException ex) when (ex.IsUnauthorized)
                    {
                        // Rejected by the Hub – fall through to sign in again.
                    }
                }

                // Clears the rejected or expired token from the client before any login.
                _api.SetToken(null);
            }

            // No usable token, but the password was remembered, so sign in with it.
            if (hub.CanSignInSilently)
            {
                var password = HubStore.Unprotect(hub.ProtectedPassword);
                if (password is not null)
                {
                    var login = await _api.LoginAsync(hub.Username!, password, ct);
                    // The code step follows; because Password stays empty, FinishSignInAsync later
                    // keeps the saved password.
                    if (login.RequiresTwoFactor)
                    {
                        _pendingToken = login.PendingToken;
                        Step = ConnectStep.TwoFactor;
                        return SessionOutcome.NeedsSignIn;
                    }

                    return await CompleteAsync(hub, _api, ct)
                        ? SessionOutcome.SignedIn
                        : SessionOutcome.NeedsSignIn;
                }
            }

            // Reached only when neither token nor password signed in.
            if (!await _api.CheckReachableAsync(ct))
                return SessionOutcome.Unreachable;

            Step = ConnectStep.SignIn;
            return SessionOutcome.NeedsSignIn;
        }
        catch (HubApiException ex) when (ex.IsUnauthorized)
        {
            // An unauthorized answer not caught by the token handler lands here and shows the
            // sign-in form.
            Step = ConnectStep.SignIn;
            Error = "The saved password was not accepted. Please sign in again.";
            return SessionOutcome.NeedsSignIn;
        }
        catch (Exception ex) when (ex is HubApiException or HttpRequestException or CertificateMismatchException)
        {
            ShowError(ex);
            // Only HttpRequestException counts as unreachable, so auto-connect retries network
            // failures but stops on a certificate mismatch or API error.
            return ex is HttpRequestException ? SessionOutcome.Unreachable : SessionOutcome.NeedsSignIn;
        }
        finally
        {
            // Runs even after a successful sign-in has already handed the session on.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ShowAddHub()
    {
        StopAutoConnect();
        Error = Notice = "";
        NewLabel = NewAddress = "";
        Step = ConnectStep.AddHub;
    }

    [RelayCommand]
    private void BackToHubs()
    {
        Error = Notice = "";
        CertificateProblem = false;
        Password = Code = "";
        // With no Hubs left there is no list to return to, so the add step is shown.
        Step = Hubs.Count > 0 ? ConnectStep.Hubs : ConnectStep.AddHub;
        OnPropertyChanged(nameof(CanCancelAdd));
    }

    /// <summary>
    /// Checks that something at the typed address really is a Hub, and pins its
    /// certificate. Only once the Hub has answered does it become a saved Hub.
    /// </summary>
    [RelayCommand]
    private async Task AddHubAsync()
    {
        if (IsBusy) return;
        Error = "";

        if (!HubEndpoint.TryParse(NewAddress, out var endpoint))
        {
            Error = "Enter the Hub's address, for example 192.168.0.16 or hub.example.com:8443.";
            return;
        }

        // Host compares case-insensitively and port exactly: "Hub.local" port 8443 matches a saved
        // "hub.local" port 8443, while the same host on port 8444 counts as a new Hub.
        bool Duplicate(SavedHub h) =>
            string.Equals(h.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase) && h.Port == endpoint.Port;

        if (Hubs.Any(Duplicate))
        {
            Error = "That Hub has already been added.";
            return;
        }

        IsBusy = true;
        try
        {
            // The certificate is pinned here, on first use. Nothing is saved unless
            // the Hub answered.
            using (var api = new HubApiClient(endpoint, _services.Pins))
            {
                // This short-lived probe client is disposed here and is separate from _api.
                if (!await api.CheckReachableAsync())
                {
                    Error = $"Could not reach {endpoint}. Check the address, the port, and that this PC can see the Hub.";
                    return;
                }
            }
        }
        catch (CertificateMismatchException ex)
        {
            // The Hub's address was never saved, so it can be fixed and tried again.
            ShowError(ex);
            // The finally block still clears IsBusy on this early return.
            return;
        }
        finally
        {
            IsBusy = false;
        }

        var hub = new SavedHub
        {
            Label = string.IsNullOrWhiteSpace(NewLabel) ? endpoint.Host : NewLabel.Trim(),
            Host = endpoint.Host,
            Port = endpoint.Port,
        };

        _services.Hubs.Hubs.Add(hub);
        _services.Hubs.Save();
        Hubs.Add(hub);

        // IsBusy was already cleared by the finally above, so ConnectAsync is not turned away.
        await ConnectAsync(hub);
    }

    [RelayCommand]
    private void RemoveHub(SavedHub hub)
    {
        if (hub is null) return;

        _services.Hubs.Hubs.Remove(hub);
        _services.Hubs.Save();
        // Forgetting the pin lets a later re-add of the same address pin whatever certificate it
        // then presents.
        _services.Pins.Forget(new HubEndpoint(hub.Host, hub.Port).Key);
        Hubs.Remove(hub);

        // Keeps AutoConnectAsync from searching for a Hub that is gone.
        if (_services.Settings.LastHubId == hub.Id)
            _services.Settings.LastHubId = null;

        if (Hubs.Count == 0)
            Step = ConnectStep.AddHub;

        OnPropertyChanged(nameof(CanCancelAdd));
    }

    [RelayCommand]
    private async Task SignInAsync()
    {
        // SelectedHub and _api come from an earlier connect attempt; without them there is nothing
        // to sign in to.
        if (IsBusy || SelectedHub is not { } hub || _api is null) return;
        // The username may not be whitespace only; the password is checked only for emptiness and
        // is sent untrimmed.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            Error = "Enter your username and password.";
            return;
        }

        Error = "";
        IsBusy = true;
        try
        {
            var response = await _api.LoginAsync(Username.Trim(), Password);
            if (response.RequiresTwoFactor)
            {
                _pendingToken = response.PendingToken;
                // Clears any code left from an earlier two-factor prompt.
                Code = "";
                Step = ConnectStep.TwoFactor;
                return;
            }

            await FinishSignInAsync(hub);
        }
        catch (Exception ex) when (ex is HubApiException or HttpRequestException or CertificateMismatchException)
        {
            ShowError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task VerifyCodeAsync()
    {
        // Needs the pending token from a login that demanded two-factor.
        if (IsBusy || SelectedHub is not { } hub || _api is null || _pendingToken is null) return;
        if (string.IsNullOrWhiteSpace(Code))
        {
            Error = "Enter the 6-digit code from your authenticator app.";
            return;
        }

        Error = "";
        IsBusy = true;
        try
        {
            await _api.VerifyTwoFactorAsync(_pendingToken, Code);
            await FinishSignInAsync(hub);
        }
        catch (Exception ex) when (ex is HubApiException or HttpRequestException or CertificateMismatchException)
        {
            ShowError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task EmailCodeAsync()
    {
        // Needs only the client and pending token, not a selected Hub.
        if (IsBusy || _api is null || _pendingToken is null) return;

        Error = "";
        IsBusy = true;
        try
        {
            await _api.SendTwoFactorEmailCodeAsync(_pendingToken);
            Notice = "A code has been emailed to the address on your Hub account.";
        }
        catch (Exception ex) when (ex is HubApiException or HttpRequestException)
        {
            ShowError(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task FinishSignInAsync(SavedHub hub)
    {
        // The trimmed username is what silent sign-in later uses.
        hub.Username = Username.Trim();
        // The password is remembered only when asked for and not empty; otherwise any previously
        // saved one is cleared. A silent sign-in that met two-factor typed no password, so the saved
        // one stays.
        if (!string.IsNullOrEmpty(Password))
            hub.ProtectedPassword = KeepSignedIn ? HubStore.Protect(Password) : null;
        // The typed password is cleared from the bound property whether or not it was kept.
        Password = "";

        // Callers reach this only with _api set, hence the null-forgiving operator.
        if (!await CompleteAsync(hub, _api!, CancellationToken.None))
            Error = "Signed in, but this account can't see any cameras.";
    }

    private async Task<bool> CompleteAsync(SavedHub hub, HubApiClient api, CancellationToken ct)
    {
        var session = new HubSession(hub, api, _services);
        // If loading cameras throws, nothing below runs: no token is persisted and the last Hub id
        // is unchanged.
        await session.LoadCamerasAsync(ct);

        // The token is saved only after the Hub has served the camera list.
        session.PersistToken(api.Token);
        _services.Settings.LastHubId = hub.Id;
        _services.SaveSettings();

        // Stops a running auto-connect loop so it cannot start another attempt after success.
        StopAutoConnect();
        // The session now owns the client.
        _api = null;
        // Called last, once the token, settings and client ownership are all settled.
        _onSignedIn(session);
        return true;
    }

    [RelayCommand]
    private void TrustNewCertificate()
    {
        if (SelectedHub is not { } hub) return;

        // Dropping the pin means the next connect pins the certificate the Hub presents then.
        _services.Pins.Forget(new HubEndpoint(hub.Host, hub.Port).Key);
        CertificateProblem = false;
        Error = "";
        Notice = "The old certificate has been forgotten. Connect again to trust the Hub's current one.";
        // Returns to the list so the user connects again and the new certificate is pinned.
        Step = ConnectStep.Hubs;
    }

    private void ShowError(Exception ex)
    {
        // Drives the offer to trust a new certificate; its notice is cleared so only the
        // explanation shows.
        CertificateProblem = ex is CertificateMismatchException;
        if (CertificateProblem) Notice = "";

        Error = ex switch
        {
            CertificateMismatchException => ex.Message +
                " If you know the Hub was reinstalled or replaced, you can trust its new certificate.",
            HttpRequestException => "Could not reach the Hub. Check the network connection and try again.",
            _ => ex.Message,
        };

        // Logs the full exception, while the user sees only the friendlier message.
        Log.Warn("Connect problem", ex);
    }

    private void DisposeApi()
    {
        // Disposes only a client not yet handed to a session, since CompleteAsync clears the field
        // on handover.
        _api?.Dispose();
        _api = null;
    }

    /// <summary>
    /// Cancels any retry loop and disposes a client that never reached a session.
    /// </summary>
    public void Dispose()
    {
        StopAutoConnect();
        DisposeApi();
    }
}
