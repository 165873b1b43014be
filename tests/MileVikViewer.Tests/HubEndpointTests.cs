/*
 * Checks how HubEndpoint.TryParse reads typed addresses and that Key identifies a hub by host and
 * port.
 */
using MileVik.Viewer.Core.Api;

namespace MileVik.Viewer.Tests;

public class HubEndpointTests
{
    /// <summary>
    /// A bare host gets port 8443; spaces are trimmed; a URL keeps its host case and port but loses
    /// path and query; IPv6 brackets are stripped.
    /// </summary>
    [Theory]
    [InlineData("hub.local", "hub.local", 8443)]
    [InlineData(" 192.168.0.16:9000 ", "192.168.0.16", 9000)]
    [InlineData("https://Hub.Example.com:443/some/path?x=1", "Hub.Example.com", 443)]
    [InlineData("[fe80::1]:8443", "fe80::1", 8443)]
    public void TryParse_accepts_the_address_forms(string text, string host, int port)
    {
        Assert.True(HubEndpoint.TryParse(text, out var endpoint));
        Assert.Equal(host, endpoint!.Host);
        Assert.Equal(port, endpoint.Port);
        Assert.Equal(port, endpoint.BaseUri.Port);
    }

    /// <summary>
    /// Ports outside 1–65535, non-numeric ports, spaces, empty text and null are refused, with a
    /// null endpoint.
    /// </summary>
    [Theory]
    [InlineData("hub:0")]
    [InlineData("hub:65536")]
    [InlineData("hub:port")]
    [InlineData("two words")]
    [InlineData("")]
    [InlineData(null)]
    public void TryParse_refuses_bad_ports_and_garbage(string? text)
    {
        Assert.False(HubEndpoint.TryParse(text, out var endpoint));
        Assert.Null(endpoint);
    }

    [Fact]
    public void Key_ignores_host_case_but_not_port()
    {
        // Host case is ignored in Key, so pins match however the host was typed.
        Assert.Equal(new HubEndpoint("HUB", 1).Key, new HubEndpoint("hub", 1).Key);
        Assert.NotEqual(new HubEndpoint("hub", 1).Key, new HubEndpoint("hub", 2).Key);
    }
}
