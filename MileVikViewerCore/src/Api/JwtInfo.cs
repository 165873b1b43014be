using System.Text;
using System.Text.Json;

namespace MileVik.Viewer.Core.Api;

/// <summary>
/// What the Hub's bearer token says about who we are. The signature is never (and
/// cannot be) verified here — the Hub checks it on every request; this is only used to
/// <i>show</i> identity and hide controls the permission model would reject anyway.
/// </summary>
public sealed class JwtInfo
{
    private readonly Dictionary<string, string> _claims;

    private JwtInfo(Dictionary<string, string> claims, DateTimeOffset? expires)
    {
        _claims = claims;
        Expires = expires;
    }

    public DateTimeOffset? Expires { get; }
    public string? Username => Get("unique_name") ?? Get("name") ?? Get("sub");
    public string? Role => Get("role") ?? Get("http://schemas.microsoft.com/ws/2008/06/identity/claims/role");

    public bool IsExpired(TimeSpan? skew = null)
        => Expires is { } exp && exp <= DateTimeOffset.UtcNow + (skew ?? TimeSpan.Zero);

    /// <summary>
    /// Permission claims let the client disable controls it knows the account cannot
    /// use. The default is permissive so a missing claim never locks an operator out of
    /// their own Hub UI.
    /// </summary>
    public bool Has(string permission)
        => !string.Equals(Get("perm:" + permission), "false", StringComparison.OrdinalIgnoreCase);

    public bool CanPlayback => Has("playback");
    public bool CanControlPtz => Has("ptz");

    private string? Get(string key) => _claims.GetValueOrDefault(key);

    public static JwtInfo? TryParse(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var parts = token.Split('.');
        // Only the payload segment is read, so a token with no signature part still parses.
        if (parts.Length < 2) return null;

        try
        {
            // JWT segments use base64url without padding. This maps them back to standard base64
            // and pads to a multiple of 4. For example, a length of 10 gets 2 "=".
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            using var doc = JsonDocument.Parse(json);

            var claims = new Dictionary<string, string>(StringComparer.Ordinal);
            DateTimeOffset? expires = null;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Array claims, such as several roles, are joined with commas. A caller reading
                // Role may therefore get "A,B".
                claims[prop.Name] = prop.Value.ValueKind == JsonValueKind.Array
                    ? string.Join(",", prop.Value.EnumerateArray().Select(v => v.ToString()))
                    : prop.Value.ToString();
                // exp is read as whole Unix seconds. A fractional or string exp leaves Expires
                // null, and IsExpired then returns false.
                if (prop.Name == "exp" && prop.Value.TryGetInt64(out var secs))
                    expires = DateTimeOffset.FromUnixTimeSeconds(secs);
            }
            return new JwtInfo(claims, expires);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}
