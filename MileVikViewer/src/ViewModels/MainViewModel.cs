/*
 * Runs the signed-in workspace for one hub. It owns the live and playback view models and switches
 * between them through Tab, where 0 is live and 1 is playback. It hands control back through
 * _leave and passes a notice only when the session expires. Dispose unhooks the expiry handler,
 * then disposes both children and the session it was given.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LibVLCSharp.Shared;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Resources;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly Action<string?> _leave;

    public MainViewModel(HubSession session, AppServices services, Action<string?> leave)
    {
        Session = session;
        Services = services;
        _leave = leave;
        Live = new LiveViewModel(session, services);
        Playback = new PlaybackViewModel(session, services);

        session.SessionExpired += OnSessionExpired;
        // Tab starts at 0 and OnTabChanged does not run for that initial value, so the live view
        // is activated here by hand.
        Live.SetActive(true);
    }

    public HubSession Session { get; }

    public AppServices Services { get; }

    public LiveViewModel Live { get; }

    public PlaybackViewModel Playback { get; }

    public string HubLabel => Session.Hub.Label;

    public string UserText => $"{Session.Api.Identity?.Username ?? Session.Hub.Username} · {Session.Api.Identity?.Role}";

    /// <summary>
    /// An unknown identity counts as allowed; ShowPlayback refuses to switch tabs when this is
    /// false.
    /// </summary>
    public bool CanPlayback => Session.Api.Identity?.CanPlayback ?? true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLiveTab), nameof(IsPlaybackTab))]
    public partial int Tab { get; set; }

    public bool IsLiveTab => Tab == 0;

    public bool IsPlaybackTab => Tab == 1;

    partial void OnTabChanged(int value)
    {
        Live.SetActive(value == 0);
        if (value != 1)
        {
            // Leaving Playback pauses the recorded stream.
            Playback.Pause();
        }
    }

    [RelayCommand]
    private void ShowLive() => Tab = 0;

    [RelayCommand]
    private void ShowPlayback()
    {
        if (CanPlayback)
        {
            Tab = 1;
        }
    }

    [RelayCommand]
    private void SignOut()
    {
        // Dropping both the token and the stored password leaves RenewAsync nothing to log in with
        // for this hub.
        Session.Hub.ProtectedToken = null;
        Session.Hub.ProtectedPassword = null;
        Services.Hubs.Save();
        Services.Settings.LastHubId = null;
        Services.SaveSettings();
        _leave(null);
    }

    [RelayCommand]
    private void SwitchHub() => _leave(null);

    private void OnSessionExpired()
    {
        // Expiry may be raised from a background renewal, so leaving is posted to the UI thread.
        Application.Current?.Dispatcher.BeginInvoke(() => _leave("Your session has expired. Please sign in again."));
    }

    public void Dispose()
    {
        Session.SessionExpired -= OnSessionExpired;
        Live.Dispose();
        Playback.Dispose();
        Session.Dispose();
    }
}
