using System.IO;
using System.Text.Json;

namespace MileVik.Viewer.Core.Security;

/// <summary>
/// Persists the SHA-256 fingerprint of the server certificate seen on first TLS connect for
/// each hub (the host the app is pointed at). Later connects must present the same
/// certificate.
/// </summary>
public sealed class CertificatePinStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, string> _pins;

    public CertificatePinStore(string path)
    {
        _path = path;
        _pins = Load(path);
    }

    /// <summary>Stable key for one hub endpoint; port is included so 80/443/8443 pin independently.</summary>
    public static string Key(string host, int port) => $"{host.ToLowerInvariant()}:{port}";

    public string? PinFor(string key)
    {
        lock (_gate) return _pins.GetValueOrDefault(key);
    }

    public void Pin(string key, string fingerprint)
    {
        lock (_gate)
        {
            _pins[key] = fingerprint;
            Save();
        }
    }

    public void Forget(string key)
    {
        lock (_gate)
        {
            if (_pins.Remove(key)) Save();
        }
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Corrupt store: start empty. The next connect to each host re-pins on first contact.
        }
        return new();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_pins));
        File.Move(tmp, _path, overwrite: true);
    }
}
