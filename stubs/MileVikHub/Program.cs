// Stand-in for the MileVik Hub, the recording server that the viewer talks to, which can't be had
// here. It answers only the calls that HubApiClient makes (HubServer.cs), and does their real work
// from its data folder: accounts, signed tokens, cameras, clips, ranges, exports, live JPEG frames.
//
//   dotnet run --project stubs/MileVikHub [--port 8443] [--data stubs/MileVikHub/data]
using System.Runtime.CompilerServices;
using MileVik.Hub;

var port = 8443;
var data = Path.Combine(SourceFolder(), "data");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = Path.GetFullPath(args[i + 1]); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}; use --port N and --data DIR."); return 2;
    }
}

await using var hub = await HubServer.StartAsync(port, data);
Console.WriteLine($"MileVik Hub stand-in on https://127.0.0.1:{hub.Port}/ with data from {data}. Ctrl+C stops it.");
await hub.WaitForShutdownAsync();
return 0;

static string SourceFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
