/*
 * Holds the one top-level view model the shell shows and swaps it. The connect view comes first, a
 * MainViewModel follows once a hub signs in, and a fresh ConnectViewModel carrying any notice
 * returns when the workspace leaves. Each swap disposes the outgoing view model first, and
 * Shutdown disposes the last one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.ViewModels;

/// <summary>Owns whichever top-level view is current: sign-in first, then the workspace for the hub that signed in.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly AppServices _services;

    public ShellViewModel(AppServices services)
    {
        _services = services;
        IsFullScreen = services.Settings.StartFullScreen;

        ConnectViewModel connect = new(services, OnSignedIn);
        Current = connect;
        // This runs without being awaited so the constructor returns at once; its result and any
        // failure are not observed here.
        _ = connect.AutoConnectAsync();
    }

    [ObservableProperty]
    public partial object? Current { get; set; }

    [ObservableProperty]
    public partial bool IsFullScreen { get; set; }

    private void OnSignedIn(HubSession session)
    {
        DisposeCurrent();
        Current = new MainViewModel(session, _services, notice => ShowConnect(notice));
    }

    private void ShowConnect(string? notice)
    {
        DisposeCurrent();
        Current = new ConnectViewModel(_services, OnSignedIn, notice);
    }

    private void DisposeCurrent()
    {
        switch (Current)
        {
            case MainViewModel main:
                main.Dispose();
                break;
            case ConnectViewModel connect:
                connect.Dispose();
                break;
        }
    }

    public void Shutdown() => DisposeCurrent();
}
