using System.IO.Pipes;
using System.Text.Json;

namespace tallatro.Tests.App;

/// <summary>Test peer: answers one JSON-RPC request the way the service does (reply, then close).</summary>
internal static class PipePeer
{
    public static string UniqueName(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    public static async Task<JsonElement> ServeOnceAsync(string pipeName, object result)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync(cts.Token);
        // The client sends the request without a delimiter, so read until it parses.
        var received = new List<byte>();
        var chunk = new byte[4096];
        JsonDocument? request = null;
        while (request is null)
        {
            var n = await server.ReadAsync(chunk, cts.Token);
            if (n == 0) throw new IOException("client closed before the request was complete");
            received.AddRange(chunk.AsSpan(0, n).ToArray());
            try { request = JsonDocument.Parse(received.ToArray()); } catch (JsonException) { }
        }
        using (request)
        {
            var reply = JsonSerializer.SerializeToUtf8Bytes(new
            {
                jsonrpc = "2.0",
                id = request.RootElement.GetProperty("id").GetString(),
                result
            });
            await server.WriteAsync(reply, cts.Token);
            await server.FlushAsync(cts.Token);
            return request.RootElement.Clone();
        }
    }

    public static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }
}
