using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MileVik.Hub;
using MileVik.Viewer.Core.Api;
using MileVik.Viewer.Core.Security;
using MileVik.Viewer.Services;

namespace MileVik.Viewer.Tests;

/// <summary>
/// A stand-in Hub of the test's own: the sample data of stubs/MileVikHub/data copied to a temporary
/// folder, served on 127.0.0.1 with a port the system picks.
/// </summary>
public sealed class TestHub : IAsyncDisposable
{
    public const string Admin = "admin", AdminPassword = "hub-admin-1";
    public const string Operator = "operator", OperatorPassword = "hub-operator-2";
    public const string Guard = "guard", GuardPassword = "hub-guard-3";

    private static readonly object EnvironmentGate = new();
    private HubServer _server = null!;

    private TestHub() { }

    public TempFolder Folder { get; } = new();

    public int Port => _server.Port;

    public HubEndpoint Endpoint => new("127.0.0.1", Port);

    /// <summary>The viewer side's pin store, in the same temporary folder.</summary>
    public CertificatePinStore Pins => field ??= new CertificatePinStore(Folder.File("pins.json"));

    public string DataFolder => Folder.File("hub");

    /// <summary>The sample data, which <paramref name="edit"/> may change before the start.</summary>
    public static async Task<TestHub> StartAsync(Action<JsonNode>? edit = null)
    {
        var hub = new TestHub();
        var sample = Path.Combine(RepoRoot(), "stubs", "MileVikHub", "data");
        Directory.CreateDirectory(Path.Combine(hub.DataFolder, "media"));
        foreach (var file in Directory.GetFiles(Path.Combine(sample, "media")))
            File.Copy(file, Path.Combine(hub.DataFolder, "media", Path.GetFileName(file)));
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(sample, "hub.json")))!;
        edit?.Invoke(json);
        File.WriteAllText(Path.Combine(hub.DataFolder, "hub.json"), json.ToJsonString());

        hub._server = await HubServer.StartAsync(0, hub.DataFolder);
        return hub;
    }

    /// <summary>Stops and starts the Hub on the same port; with a new certificate, as a reinstalled Hub would have.</summary>
    public async Task RestartAsync(bool newCertificate)
    {
        var port = Port;
        await _server.DisposeAsync();
        if (newCertificate) File.Delete(Path.Combine(DataFolder, "hub.pfx"));
        _server = await HubServer.StartAsync(port, DataFolder);
    }

    public string Media(string name) => Path.Combine(DataFolder, "media", name);

    public HubApiClient Client() => new(Endpoint, Pins);

    public async Task<HubApiClient> SignedInClientAsync(string username = Admin, string password = AdminPassword)
    {
        var api = Client();
        await api.LoginAsync(username, password);
        return api;
    }

    /// <summary>The viewer's services, with their data folder (MILEVIK_VIEWER_DATA) in this test's folder.</summary>
    public AppServices NewServices()
    {
        lock (EnvironmentGate)
        {
            Environment.SetEnvironmentVariable("MILEVIK_VIEWER_DATA", Folder.File("viewer"));
            return new AppServices();
        }
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The last code that the Hub "emailed".</summary>
    public string LastEmailedCode() => File.ReadAllLines(Path.Combine(DataFolder, "outbox.txt"))[^1][^6..];

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync();
        Folder.Dispose();
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "MileVikViewer.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
