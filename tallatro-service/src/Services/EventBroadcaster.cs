using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using tallatro_service.Models;

namespace tallatro_service.Services;

/// <summary>
/// Server of the pipe "tallatro-service-events": every connected listener gets each event as one
/// JSON line. Listeners only read, so a broken one is noticed on the next write and dropped.
/// </summary>
public sealed class EventBroadcaster : IDisposable
{
    public const string PipeName = "tallatro-service-events";
    private const string ServiceSource = "tallatro-service";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly ILogger<EventBroadcaster> _logger;
    private readonly List<NamedPipeServerStream> _listeners = new();
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptLoop;

    public EventBroadcaster(ILogger<EventBroadcaster> logger)
    {
        _logger = logger;
    }

    public void Start()
    {
        _acceptLoop = PipeFactory.AcceptAsync(PipeName, PipeDirection.Out, listener =>
        {
            lock (_lock) _listeners.Add(listener);
        }, _logger, _cts.Token);
    }

    /// <summary>
    /// For the service's own notifications (device.changed, read.changed, ...).
    /// </summary>
    public void Publish(string eventType, string? deviceId, Dictionary<string, object>? payload = null)
    {
        Publish(new DeviceEvent(Guid.NewGuid(), ServiceSource, deviceId ?? "", "", null, eventType,
            payload ?? new Dictionary<string, object>(), DateTimeOffset.UtcNow));
    }

    public void Publish(DeviceEvent @event)
    {
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(@event, JsonOptions) + "\n");
        lock (_lock)
        {
            // Writes happen under the lock so that lines from two publishers never interleave.
            for (int i = _listeners.Count - 1; i >= 0; i--)
            {
                try
                {
                    _listeners[i].Write(line, 0, line.Length);
                    _listeners[i].Flush();
                }
                catch (Exception)
                {
                    _listeners[i].Dispose();
                    _listeners.RemoveAt(i);
                }
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _acceptLoop?.Wait(2000); } catch (AggregateException) { }
        lock (_lock)
        {
            foreach (var listener in _listeners) listener.Dispose();
            _listeners.Clear();
        }
    }
}
