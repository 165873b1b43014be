using System.Net.WebSockets;
using System.Runtime.CompilerServices;

namespace MileVik.Viewer.Core.Live;

public static class LiveFrameReader
{
    private const int MaxFrameBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Reads the camera JPEG stream off the WebSocket, one complete binary message (frame)
    /// per iteration, assembling fragments until <c>EndOfMessage</c>. Non-binary messages
    /// are skipped. Stops on close, on any WebSocket error, on cancellation, or when a
    /// single frame grows beyond the size cap.
    /// </summary>
    public static async IAsyncEnumerable<byte[]> ReadFramesAsync(
        WebSocket socket, [EnumeratorCancellation] CancellationToken ct)
    {
        var chunk = new byte[256 * 1024];
        using var accumulated = new MemoryStream();

        while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            WebSocketReceiveResult result;
            try { result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), ct); }
            catch (WebSocketException) { yield break; }

            if (result.MessageType == WebSocketMessageType.Close) yield break;
            if (result.MessageType != WebSocketMessageType.Binary) continue;

            accumulated.Write(chunk, 0, result.Count);
            if (accumulated.Length > MaxFrameBytes) yield break;
            if (!result.EndOfMessage) continue;
            yield return accumulated.ToArray();
            accumulated.SetLength(0);
        }
    }
}
