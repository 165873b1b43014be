using System.Net.Http;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Core.Storage;

namespace MileVik.Viewer.Services;

/// <summary>
///     One signed-in hub. With a stored password the viewer renews an expired token in the background rather than
///     announcing the expiry.
/// </summary>
public sealed class HubSession : IDisposable
{
    private readonly AppServices _services;
    /// <summary>
    /// Only one renewal runs at a time; queued callers then see the token it produced.
    /// </summary>
    private readonly SemaphoreSlim _renewGate = new(1, 1);
    /// <summary>
    /// 0 or 1, swapped atomically, so SessionExpired fires once per expiry.
    /// </summary>
    private int _expiredRaised;

    public HubSession(SavedHub hub, HubApiClient api, AppServices services)
    {
        _services = services;
        Hub = hub;
        Api = api;
        Cameras = [];
    }

    public SavedHub Hub { get; }

    public HubApiClient Api { get; }

    public List<CameraInfo> Cameras { get; private set; }

    public event Action? SessionExpired;

    public async Task LoadCamerasAsync(CancellationToken ct = default)
    {
        List<CameraInfo> all = await CallAsync(a => a.GetCamerasAsync(ct), ct);
        // Only enabled cameras, sorted by name ignoring case.
        Cameras = all.Where(c => c.Enabled).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    ///     Runs a hub call; on a 401 it renews the session once and retries.
    /// </summary>
    public async Task<T> CallAsync<T>(Func<HubApiClient, Task<T>> call, CancellationToken ct = default)
    {
        // Captured before the call so a renewal made by another caller meanwhile is recognised - see RenewAsync.
        string? seenToken = Api.Token;
        try
        {
            return await call(Api);
        }
        catch (HubApiException ex) when (ex.IsUnauthorized)
        {
            if (!await RenewAsync(seenToken, ct))
            {
                throw;
            }

            // The retry is not guarded; a second 401 propagates to the caller.
            return await call(Api);
        }
    }

    /// <param name="failedToken">The token that just drew a 401, or null when nothing has tried one yet.</param>
    public async Task<bool> RenewAsync(string? failedToken, CancellationToken ct = default)
    {
        await _renewGate.WaitAsync(ct);
        try
        {
            // The token differs from the failed one and is unexpired, so a concurrent renewal
            // already succeeded. With a null failedToken and a null token this check does not
            // short-circuit.
            if (Api.Token != failedToken && Api.Identity is { } identity && !identity.IsExpired())
            {
                // Another caller renewed while this one was queued; don't hit the hub again for it.
                return true;
            }

            string? password = HubStore.Unprotect(Hub.ProtectedPassword);
            if (Hub.Username is null || password is null)
            {
                // No stored credentials to renew with.
                RaiseExpired();
                return false;
            }

            try
            {
                LoginResponse session = await Api.LoginAsync(Hub.Username, password, ct);
                if (session.RequiresTwoFactor || string.IsNullOrEmpty(session.Token))
                {
                    // A second factor cannot be answered in the background.
                    RaiseExpired();
                    return false;
                }

                PersistToken(session.Token);
                // Re-arms expiry notification for a later failure.
                Interlocked.Exchange(ref _expiredRaised, 0);
                return true;
            }
            catch (HubApiException ex) when (ex.IsUnauthorized)
            {
                // The stored password no longer works.
                Hub.ProtectedPassword = null;
                _services.Hubs.Save();
                RaiseExpired();
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network down or the hub unreachable mid-renewal: surface the call's own error rather than a re-auth.
                Log.Warn($"Could not renew the session with {Hub.Label}", ex);
                // No expiry raised here: a transient failure keeps the session, and CallAsync
                // rethrows the original 401.
                return false;
            }
        }
        finally
        {
            _renewGate.Release();
        }
    }

    public void PersistToken(string token)
    {
        Hub.ProtectedToken = HubStore.Protect(token);
        _services.Hubs.Save();
    }

    /// <summary>Raised at most once until a renewal succeeds again.</summary>
    private void RaiseExpired()
    {
        if (Interlocked.Exchange(ref _expiredRaised, 1) == 0)
        {
            SessionExpired?.Invoke();
        }
    }

    public void Dispose()
    {
        Api.Dispose();
        _renewGate.Dispose();
    }
}
