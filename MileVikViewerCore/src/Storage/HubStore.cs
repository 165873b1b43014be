using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileVik.Viewer.Core.Storage;

/// <summary>
/// A remembered hub connection: address, username, and an optional session captured from
/// the operator's own sign-in. The token and password never leave this machine in plain
/// form - they are encrypted at rest with DPAPI for the current user (see HubStore.Protect).
/// </summary>
public sealed class SavedHub
{
    /// <summary>Stable identifier, generated once when the hub entry is created.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = Api.HubEndpoint.DefaultPort;
    public string? Username { get; set; }
    public string? ProtectedToken { get; set; }
    public string? ProtectedPassword { get; set; }

    [JsonIgnore] public bool HasSession => ProtectedToken is not null;
    [JsonIgnore] public bool CanSignInSilently => Username is not null && ProtectedPassword is not null;
}

/// <summary>Durable list of remembered hubs, written as JSON next to the other client settings.</summary>
public sealed class HubStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();

    public HubStore(string path)
    {
        _path = path;
        Hubs = Load(path);
    }

    public List<SavedHub> Hubs { get; }

    public void Save()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Hubs, Options));
            File.Move(tmp, _path, overwrite: true);
        }
    }

    public static string Protect(string secret)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    public static string? Unprotect(string? protectedSecret)
    {
        if (string.IsNullOrEmpty(protectedSecret)) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedSecret), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Encrypted for a different user, or the file was corrupted - treat as absent.
            return null;
        }
    }

    private static List<SavedHub> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<List<SavedHub>>(File.ReadAllText(path)) ?? new List<SavedHub>();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Corrupt store: start empty rather than refuse to start the app.
        }
        return new List<SavedHub>();
    }
}
