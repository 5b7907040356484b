/*
 * Sends JSON-RPC requests to the local service over a named pipe, opening a fresh connection for
 * each call. A semaphore lets only one call per instance use the pipe at a time. The request is
 * written as UTF-8 JSON, and the reply is read until the service closes the stream. An error
 * member then becomes an exception, or the result member is converted to the requested type.
 * CallAsync repeats a call once when the reply is empty, and connection failures become German
 * user-facing messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using tallatro.Models;

namespace tallatro.Services;

/// <summary>
/// Async JSON-RPC client over Named Pipes for the tallatro Service.
/// </summary>
public sealed class NamedPipesClient : IDisposable
{
    /// <summary>
    /// Cap on the buffered reply: 4 × 1024 × 1024 = 4,194,304 bytes.
    /// </summary>
    private const int MaxResponseBytes = 4 * 1024 * 1024;
    private readonly string _pipeName;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public NamedPipesClient(string pipeName = "tallatro-service")
    {
        _pipeName = pipeName;
    }

    /// <summary>
    /// Only an empty reply is retried, and only once: the first EmptyPipeResponseException triggers
    /// a 150 ms pause and a second attempt, and the filter lets the second one propagate. Other
    /// exceptions, and cancellation during the pause, go straight to the caller.
    /// </summary>
    public async Task<T?> CallAsync<T>(string method, Dictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
    {
        int attempt = 1;
        while (true)
        {
            try
            {
                return await CallOnceAsync<T>(method, parameters, cancellationToken);
            }
            catch (EmptyPipeResponseException) when (attempt < 2)
            {
                await Task.Delay(150, cancellationToken);
                attempt++;
            }
        }
    }

    private async Task<T?> CallOnceAsync<T>(string method, Dictionary<string, object?>? parameters, CancellationToken cancellationToken)
    {
        // The wait happens before the try, so a cancelled wait never releases a slot it did not
        // take; once inside, finally releases it on every path.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Nothing stays connected between calls; the pipe closes when this call returns.
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.None);

            try
            {
                await pipe.ConnectAsync(5000, cancellationToken);
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("Named Pipe: Zugriff verweigert. Der Hintergrunddienst läuft vermutlich mit alter Version oder ohne passende Pipe-Rechte — bitte Dienst „tallatro-service“ neu starten bzw. Setup erneut ausführen (aktuelle tallatro-service.exe).");
            }
            catch (TimeoutException)
            {
                throw new Exception("Hintergrunddienst nicht erreichbar (Timeout). Der Windows-Dienst läuft möglicherweise, aber die lokale Verbindung ist noch nicht bereit. Dienst neu starten oder Setup erneut ausführen.");
            }
            catch (IOException ex) when (ex.Message.Contains("No process", StringComparison.OrdinalIgnoreCase)
                || ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                // Chosen when the IOException text contains "No process" or "not found" in any
                // case; other IOExceptions fall to the next handler, which keeps the original
                // message.
                throw new Exception("Hintergrunddienst ist nicht gestartet. Unter Einstellungen „Start“ wählen.");
            }
            catch (IOException ex)
            {
                throw new Exception($"Verbindungsfehler zum Service: {ex.Message}");
            }

            // A null parameter set is sent as an empty object, and each request gets a new GUID
            // string as its id.
            var request = new JsonRpcRequest
            {
                JsonRpc = "2.0",
                Method = method,
                Params = parameters ?? new Dictionary<string, object?>(),
                Id = Guid.NewGuid().ToString()
            };

            string jsonStr = JsonSerializer.Serialize(request);
            byte[] requestBytes = Encoding.UTF8.GetBytes(jsonStr);

            // The request has no length prefix or delimiter, and the read loop below ends only
            // when ReadAsync returns 0, so a reply is complete only once the service closes its
            // end.
            await pipe.WriteAsync(requestBytes, 0, requestBytes.Length, cancellationToken);
            await pipe.FlushAsync(cancellationToken);

            // Bounded read: a misbehaving peer must not make the UI process buffer arbitrary memory.
            using var responseStream = new MemoryStream();
            byte[] buffer = new byte[4096];
            int totalBytesRead = 0;
            int bytesRead;
            while ((bytesRead = await pipe.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                responseStream.Write(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                // The check runs after each chunk is appended, so a reply of exactly
                // MaxResponseBytes is accepted and one more byte fails, with at most one extra
                // 4096-byte chunk buffered.
                if (totalBytesRead > MaxResponseBytes)
                {
                    throw new Exception(
                        $"Antwort des Hintergrunddiensts ist zu groß (Methode '{method}', mehr als {MaxResponseBytes} Bytes).");
                }
            }

            // Decoding waits until all bytes are in, so multi-byte UTF-8 characters split across
            // chunks come out intact.
            string responseStr = Encoding.UTF8.GetString(responseStream.ToArray());

            if (string.IsNullOrWhiteSpace(responseStr))
            {
                throw new EmptyPipeResponseException(
                    $"Hintergrunddienst hat keine Antwort gesendet (Methode '{method}'). " +
                    "Vermutlich startet er gerade noch oder hat die Pipe ohne Antwort geschlossen.");
            }

            JsonElement root;
            try
            {
                root = JsonSerializer.Deserialize<JsonElement>(responseStr);
            }
            catch (JsonException jexc)
            {
                throw new Exception($"Antwort des Hintergrunddiensts ist kein gültiges JSON (Methode '{method}'): {jexc.Message}");
            }

            // PascalCase members are checked before camelCase ones; an error member that is not an
            // object, such as null, is ignored and result handling continues.
            if (root.TryGetProperty("Error", out var errorEl) || root.TryGetProperty("error", out errorEl))
            {
                if (errorEl.ValueKind == JsonValueKind.Object)
                {
                    int errorCode = errorEl.TryGetProperty("Code", out var codeEl) ? codeEl.GetInt32()
                        : errorEl.TryGetProperty("code", out var codeLower) ? codeLower.GetInt32()
                        : -1;
                    string? errorMessage = errorEl.TryGetProperty("Message", out var messageEl) ? messageEl.GetString()
                        : errorEl.TryGetProperty("message", out var messageLower) ? messageLower.GetString()
                        : "Unknown error";
                    string? dataText = null;

                    if (errorEl.TryGetProperty("Data", out var dataEl) || errorEl.TryGetProperty("data", out dataEl))
                    {
                        // String data is used as is; any other kind keeps its raw JSON, so a JSON
                        // null becomes the text "null", which FormatJsonRpcError then drops.
                        dataText = dataEl.ValueKind == JsonValueKind.String
                            ? dataEl.GetString()
                            : dataEl.GetRawText();
                    }

                    throw new Exception(FormatJsonRpcError(errorCode, errorMessage, dataText));
                }
            }

            if (root.TryGetProperty("Result", out var resultEl) || root.TryGetProperty("result", out resultEl))
            {
                if (resultEl.ValueKind != JsonValueKind.Null)
                {
                    // A JsonElement request gets the result element back directly instead of a
                    // second parse.
                    if (typeof(T) == typeof(JsonElement))
                    {
                        return (T)(object)resultEl;
                    }

                    // Case-insensitive binding lets both camelCase and PascalCase result
                    // properties fill T.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    return JsonSerializer.Deserialize<T>(resultEl.GetRawText(), options);
                }
            }

            // Reached when the result member is missing or null: reference types get null, and
            // JsonElement gets a default element of kind Undefined.
            return default;
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        _lock?.Dispose();
    }

    /// <summary>
    /// Example: code 5, message "Boom", data "x" gives "JSON-RPC Error: 5 - Boom — x"; with empty,
    /// whitespace or "null" data the dash part is left off. A message naming the smart card
    /// resource manager as not running is replaced by a fixed German hint.
    /// </summary>
    private static string FormatJsonRpcError(int errorCode, string? errorMessage, string? dataText)
    {
        string message = errorMessage ?? "Unknown error";

        if (message.Contains("Smart card resource manager", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("not running", StringComparison.OrdinalIgnoreCase))
        {
            return "Der Windows-Smartcard-Dienst läuft nicht. Starten Sie den Dienst \"Smartcard\" oder wählen Sie einen anderen Gerätetyp.";
        }

        string suffix = string.IsNullOrWhiteSpace(dataText) || string.Equals(dataText, "null", StringComparison.OrdinalIgnoreCase)
            ? ""
            : $" — {dataText}";

        return $"JSON-RPC Error: {errorCode} - {message}{suffix}";
    }

    /// <summary>The service sent no response before closing the pipe; retrying the call may fix it.</summary>
    private sealed class EmptyPipeResponseException : Exception
    {
        /// <summary>
        /// The only exception type the retry filter in CallAsync catches.
        /// </summary>
        public EmptyPipeResponseException(string message) : base(message) { }
    }

    /// <summary>
    /// Property names are set explicitly so the request goes out with the members jsonrpc, method,
    /// params and id.
    /// </summary>
    private sealed class JsonRpcRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("method")] public string? Method { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("params")] public Dictionary<string, object?>? Params { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("id")] public string? Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("jsonrpc")] public string JsonRpc { get; set; } = "2.0";
    }

    private sealed class JsonRpcResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("result")] public object? Result { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("error")] public JsonRpcError? Error { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("id")] public string? Id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("jsonrpc")] public string? JsonRpc { get; set; } = "2.0";
    }

    private sealed class JsonRpcError
    {
        [System.Text.Json.Serialization.JsonPropertyName("code")] public int Code { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")] public string? Message { get; set; } = "";
        [System.Text.Json.Serialization.JsonPropertyName("data")] public object? Data { get; set; }
    }
}
