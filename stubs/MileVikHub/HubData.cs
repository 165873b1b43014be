// Part of the stand-in for the MileVik Hub (see Program.cs): what its data folder holds, the tokens it
// signs and checks, and the certificate it serves.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace MileVik.Hub;

public sealed record HubAccount(string Username, string Password, string Role, bool TwoFactor, bool Playback, string Email);

/// <summary>A camera as the Hub reports it; <see cref="Frames"/> names the JPEG files in media/ that its live socket sends.</summary>
public sealed record HubCamera(
    int Id, string Name, bool Enabled, string Manufacturer, string Model, bool IsRecording,
    bool HasSubStream, bool SupportsAudio, bool SupportsPtz, bool PlateOverlay, string[] Frames);

/// <summary>A stored recording; <see cref="Media"/> names its video file in media/, which may be gone.</summary>
public sealed record HubClip(
    int Id, int CameraId, DateTimeOffset StartTime, DateTimeOffset EndTime, string TriggerType, string Media,
    bool IsInCloud, string? CaseNote, string? DetectedPersonName, string? DetectedPlateNumber, string? PlateLabel);

public sealed record HubLayoutData(string Layout, int[] SlotCameraIds);

/// <summary>The contents of hub.json.</summary>
public sealed record HubData(int TokenLifetimeMinutes, HubAccount[] Accounts, HubCamera[] Cameras, HubClip[] Clips, HubLayoutData Layout)
{
    public static HubData Load(string folder)
        => JsonSerializer.Deserialize<HubData>(File.ReadAllText(Path.Combine(folder, "hub.json")), JsonSerializerOptions.Web)
           ?? throw new InvalidDataException("hub.json is empty.");
}

/// <summary>Who a valid token names, and whether it may use playback.</summary>
public sealed record HubCaller(string Username, bool CanPlayback);

/// <summary>JWT-shaped tokens signed with HMAC-SHA256 under a key made at start, so a restart ends every session.</summary>
public sealed class HubTokens(TimeSpan lifetime)
{
    private static readonly string Header = Encode("""{"alg":"HS256","typ":"JWT"}""");
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public string Issue(HubAccount account)
    {
        var claims = new Dictionary<string, object>
        {
            ["unique_name"] = account.Username,
            ["role"] = account.Role,
            ["exp"] = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds(),
        };
        if (!account.Playback) claims["perm:playback"] = "false";
        var signed = Header + "." + Encode(JsonSerializer.Serialize(claims));
        return signed + "." + Base64Url.EncodeToString(Sign(signed));
    }

    /// <summary>The caller for a token that is well signed and not expired; otherwise null.</summary>
    public HubCaller? Validate(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var signature = Base64Url.DecodeFromChars(parts[2]);
            if (!CryptographicOperations.FixedTimeEquals(signature, Sign(parts[0] + "." + parts[1]))) return null;
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var root = payload.RootElement;
            if (root.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
            var playback = !root.TryGetProperty("perm:playback", out var perm) || perm.GetString() != "false";
            return new HubCaller(root.GetProperty("unique_name").GetString()!, playback);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException)
        {
            return null;
        }
    }

    private byte[] Sign(string text) => HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(text));

    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));
}

/// <summary>The Hub's self-signed certificate: made on the first start and kept in the data folder.</summary>
public static class HubCertificate
{
    public static X509Certificate2 LoadOrCreate(string path)
    {
        if (File.Exists(path)) return X509CertificateLoader.LoadPkcs12FromFile(path, null);

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=MileVik Hub stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        var pfx = created.Export(X509ContentType.Pfx);
        File.WriteAllBytes(path, pfx);
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
