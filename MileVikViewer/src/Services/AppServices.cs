/*
 * Creates and holds the services the app shares. The constructor settles on a data folder and
 * creates it, opens the pin and hub stores on files inside it, and loads the settings. No server
 * starts yet, because the clip proxy begins listening only on first use. Settings stay in memory
 * until SaveSettings writes them, while autostart lives in the per-user registry Run key instead.
 * Dispose frees the VLC instance only if one was ever created.
 */
using System.IO;
using System.Text.Json;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using MileVik.Viewer.Core.Security;
using MileVik.Viewer.Core.Storage;

namespace MileVik.Viewer.Services;

/// <summary>The singletons every view model shares: hubs, pins, the clip proxy and the VLC instance.</summary>
public sealed class AppServices : IDisposable
{
    private const string AppName = "MileVikViewer";

    private readonly string _settingsPath;
    private LibVLC? _libVlc;

    /// <summary>
    /// MILEVIK_VIEWER_DATA overrides the data folder when set and non-empty; otherwise it lives
    /// under LocalApplicationData. The folder is created before any store opens a file in it.
    /// </summary>
    public AppServices()
    {
        string? fromEnv = Environment.GetEnvironmentVariable("MILEVIK_VIEWER_DATA");
        DataDirectory = fromEnv is { Length: > 0 }
            ? fromEnv
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
        Directory.CreateDirectory(DataDirectory);

        _settingsPath = Path.Combine(DataDirectory, "settings.json");
        Pins = new CertificatePinStore(Path.Combine(DataDirectory, "pins.json"));
        Hubs = new HubStore(Path.Combine(DataDirectory, "hubs.json"));
        // This needs _settingsPath to be set first; a missing, unreadable or malformed file gives
        // default settings instead of failing startup.
        Settings = LoadSettings();
        ClipProxy = new ClipProxy();
    }

    public string DataDirectory { get; }

    public CertificatePinStore Pins { get; }

    public HubStore Hubs { get; }

    public ViewerSettings Settings { get; }

    public ClipProxy ClipProxy { get; }

    /// <summary>
    /// The instance is made on first access, so the native VLC instance exists only once something
    /// plays; the option stops VLC drawing the media title over the video.
    /// </summary>
    public LibVLC LibVlc => _libVlc ??= new LibVLC("--no-video-title-show");

    /// <summary>
    /// A null setting falls back to a subfolder of Documents, which is not created here.
    /// </summary>
    public string DownloadFolder => Settings.DownloadFolder
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MileVik Footage");

    public void SaveSettings()
    {
        try
        {
            File.WriteAllText(_settingsPath, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException ex)
        {
            Log.Warn("Could not save settings", ex);
        }
    }

    public bool StartWithWindows
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            return key?.GetValue(AppName) is not null;
        }
        set
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
            // With no known process path the value is deleted, so setting true can still leave
            // autostart off; the quotes keep a path with spaces as one command.
            if (value && Environment.ProcessPath is { } exe)
            {
                key.SetValue(AppName, $"\"{exe}\"");
            }
            else
            {
                key.DeleteValue(AppName, throwOnMissingValue: false);
            }
        }
    }

    private ViewerSettings LoadSettings()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                return JsonSerializer.Deserialize<ViewerSettings>(File.ReadAllText(_settingsPath)) ?? new ViewerSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn("Settings unreadable, using defaults", ex);
        }

        return new ViewerSettings();
    }

    public void Dispose()
    {
        _libVlc?.Dispose();
        ClipProxy.Dispose();
    }
}
