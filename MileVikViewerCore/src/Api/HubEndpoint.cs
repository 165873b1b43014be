/*
 * Turns a typed Hub address into a host and port, and derives the HTTPS base URI and the pin-store
 * key from them; TryParse falls back to port 8443.
 */
using System.Text.RegularExpressions;

namespace MileVik.Viewer.Core.Api;

/// <summary>One Hub reachable at <c>https://&lt;host&gt;:&lt;port&gt;</c>.</summary>
public sealed partial record HubEndpoint(string Host, int Port = HubEndpoint.DefaultPort)
{
    public const int DefaultPort = 8443;

    // UriBuilder puts an IPv6 host back in brackets.
    public Uri BaseUri => new UriBuilder(Uri.UriSchemeHttps, Host, Port).Uri;

    public string Key => Security.CertificatePinStore.Key(Host, Port);

    /// <summary>
    /// Optional http or https scheme, a bracketed host or one ending at '/', ':', '?', '#' or
    /// whitespace, an optional 1–5 digit port, and any trailing path ignored.
    /// </summary>
    [GeneratedRegex(@"^(?:https?://)?(?<host>\[[^\]]+\]|[^/:?#\s]+)(?::(?<port>\d{1,5}))?(?:[/?#].*)?$",
        RegexOptions.IgnoreCase)]
    private static partial Regex AddressPattern();

    /// <summary>Accepts <c>host</c>, <c>host:port</c>, <c>https://host:port</c>, and bracketed IPv6.</summary>
    public static bool TryParse(string? text, out HubEndpoint? endpoint)
    {
        endpoint = null;
        var match = AddressPattern().Match(text?.Trim() ?? "");
        if (!match.Success) return false;

        var port = DefaultPort;
        // "hub:99999" matches the pattern but fails the range check; "[::1]:9000" gives host ::1
        // and port 9000.
        if (match.Groups["port"].Success
            && (!int.TryParse(match.Groups["port"].Value, out port) || port is < 1 or > 65535))
            return false;

        // Brackets are stripped so Host holds the bare IPv6 address; BaseUri puts them back.
        endpoint = new HubEndpoint(match.Groups["host"].Value.Trim('[', ']'), port);
        return true;
    }

    public override string ToString() => $"{Host}:{Port}";
}
