using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using tallatro.Infrastructure.Logging;

namespace tallatro.Core.Live;

/// <summary>One event line from the service, as received.</summary>
public sealed class ServiceEventMessage(string rawJson)
{
    public string RawJson { get; } = rawJson;
}

/// <summary>
/// Client of the service's event pipe (one JSON object per line). Passes events whose eventType
/// the filter accepts, reports a lost connection and reconnects until disposed. Callbacks run on
/// a pool thread. onDisconnected runs again on each connection after a failed attempt or a loss,
/// so a page's refresh also runs once the service is (back) up (events sent meanwhile were missed).
/// </summary>
public sealed class ServiceEventListener : IDisposable
{
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);
    private readonly Func<string, bool> _shouldRefresh;
    private readonly Action<ServiceEventMessage> _onRefresh;
    private readonly Action? _onDisconnected;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();

    public ServiceEventListener(Func<string, bool> shouldRefresh, Action<ServiceEventMessage> onRefresh,
        Action? onDisconnected, string pipeName)
    {
        _shouldRefresh = shouldRefresh;
        _onRefresh = onRefresh;
        _onDisconnected = onDisconnected;
        _pipeName = pipeName;
    }

    public void Start() => _ = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken token)
    {
        var missed = false;
        while (!token.IsCancellationRequested)
        {
            var connected = false;
            try
            {
                using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.In, PipeOptions.Asynchronous);
                // A bounded wait: while the service is down the attempt ends in a TimeoutException
                // and the loop waits ReconnectDelay instead of retrying at once.
                await pipe.ConnectAsync(1000, token);
                connected = true;
                if (missed)
                    Invoke(() => _onDisconnected?.Invoke());
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                while (await reader.ReadLineAsync(token) is { } line)
                    Handle(line);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                // Treated like the service closing the pipe: report and reconnect.
            }

            if (token.IsCancellationRequested)
                return;
            missed = true;
            if (connected)
                Invoke(() => _onDisconnected?.Invoke());
            try
            {
                await Task.Delay(ReconnectDelay, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Handle(string line)
    {
        string? eventType;
        try
        {
            using var doc = JsonDocument.Parse(line);
            eventType = doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("eventType", out var type) && type.ValueKind == JsonValueKind.String
                ? type.GetString()
                : null;
        }
        catch (JsonException)
        {
            return;
        }

        if (eventType is not null && _shouldRefresh(eventType))
            Invoke(() => _onRefresh(new ServiceEventMessage(line)));
    }

    // A failing page callback must not end listening for the pages that come after it.
    private static void Invoke(Action callback)
    {
        try
        {
            callback();
        }
        catch (Exception ex)
        {
            AppLogger.Write(ex);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
    }
}
