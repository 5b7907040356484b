using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace tallatro_service.Services;

/// <summary>
/// Answered to the client as a JSON-RPC error object; the message reaches the user as it is.
/// </summary>
public sealed class JsonRpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

/// <summary>
/// Server of the pipe "tallatro-service": one JSON-RPC 2.0 request per connection, answered, then
/// closed. The app sends the request without a delimiter and keeps its end open, so the end of
/// the request is found by parsing.
/// </summary>
public sealed class JsonRpcPipeServer : IDisposable
{
    public const string PipeName = "tallatro-service";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly RpcDispatcher _dispatcher;
    private readonly ILogger<JsonRpcPipeServer> _logger;
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptLoop;

    public JsonRpcPipeServer(RpcDispatcher dispatcher, ILogger<JsonRpcPipeServer> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public void Start()
    {
        // Each connection is served on its own, so a slow method does not hold up others.
        _acceptLoop = PipeFactory.AcceptAsync(PipeName, PipeDirection.InOut,
            connected => _ = Task.Run(() => ServeAsync(connected, _cts.Token)), _logger, _cts.Token);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                var response = await HandleAsync(await ReadRequestAsync(pipe, ct), ct);
                var bytes = Encoding.UTF8.GetBytes(response);
                await pipe.WriteAsync(bytes, ct);
                await pipe.FlushAsync(ct);
                if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                _logger.LogDebug(ex, "[JsonRpcPipeServer] Connection closed early");
            }
        }
    }

    /// <summary>
    /// Reads until the bytes so far hold one complete JSON value, or the client closes its end.
    /// </summary>
    private static async Task<byte[]> ReadRequestAsync(Stream pipe, CancellationToken ct)
    {
        var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await pipe.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
            if (IsComplete(buffer.GetBuffer().AsSpan(0, (int)buffer.Length))) break;
        }
        return buffer.ToArray();
    }

    private static bool IsComplete(ReadOnlySpan<byte> data)
    {
        var reader = new Utf8JsonReader(data, isFinalBlock: false, state: default);
        try
        {
            return reader.Read() && reader.TrySkip();
        }
        catch (JsonException)
        {
            // Broken JSON will not mend with more bytes; the parse in HandleAsync reports it.
            return true;
        }
    }

    private async Task<string> HandleAsync(byte[] request, CancellationToken ct)
    {
        JsonElement? id = null;
        try
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(request);
            }
            catch (JsonException)
            {
                throw new JsonRpcException(-32700, "Die Anfrage ist kein gültiges JSON.");
            }
            using var _ = document;
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("method", out var method) || method.ValueKind != JsonValueKind.String)
                throw new JsonRpcException(-32600, "Die Anfrage ist keine gültige JSON-RPC-Anfrage.");
            if (root.TryGetProperty("id", out var requestId)) id = requestId.Clone();
            root.TryGetProperty("params", out var parameters);

            var result = await _dispatcher.DispatchAsync(method.GetString()!, parameters, ct);
            return JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, JsonOptions);
        }
        catch (JsonRpcException ex)
        {
            return JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code = ex.Code, message = ex.Message } }, JsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[JsonRpcPipeServer] Request failed");
            return JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code = -32603, message = $"Interner Fehler des Hintergrunddiensts: {ex.Message}" } }, JsonOptions);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _acceptLoop?.Wait(2000); } catch (AggregateException) { }
    }
}
