/*
 * A hand-driven fake device provider for tests. InitializeAsync copies the id and type from the
 * config, and StartAsync and StopAsync only flip IsConnected. ExecuteDeviceCommandAsync records
 * each command as text in Commands and reports success without touching hardware. The test calls
 * Emit, which builds a DeviceEvent stamped with the stored id and type and passes it to each
 * observer subscribed through Events.
 */
using System.Collections.Concurrent;
using tallatro_service.Interfaces;
using tallatro_service.Models;

namespace tallatro.Tests.Service;

/// <summary>
/// A device provider the test drives by hand: Emit stands for a card on a real reader.
/// </summary>
public sealed class TestProvider : IDeviceProvider, IObservable<DeviceEvent>
{
    private readonly List<IObserver<DeviceEvent>> _observers = new();
    public string DeviceId { get; private set; } = "";
    public string DeviceType { get; private set; } = "";
    public bool IsConnected { get; private set; }
    public IObservable<DeviceEvent> Events => this;

    public Task InitializeAsync(DeviceConfig config, CancellationToken cancellationToken = default)
    {
        DeviceId = config.Id;
        DeviceType = config.Type;
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken = default) { IsConnected = true; return Task.CompletedTask; }
    public Task StopAsync(CancellationToken cancellationToken = default) { IsConnected = false; return Task.CompletedTask; }
    public Task<bool> ControlLedBuzzerAsync(bool ledOn, bool buzzerOn, int durationMs = 100, CancellationToken cancellationToken = default, string? ledColor = null) => Task.FromResult(true);
    public ConcurrentQueue<string> Commands { get; } = new();
    public Task<bool> ExecuteDeviceCommandAsync(string commandType, int durationMs = 1500, CancellationToken cancellationToken = default, string? ledColor = null)
    {
        // A command is recorded as its type, a colon and its duration, so a call with the default
        // duration ends in ":1500".
        Commands.Enqueue($"{commandType}:{durationMs}");
        return Task.FromResult(true);
    }
    public Task<string> ReadUidAsync(CancellationToken cancellationToken = default) => Task.FromResult("");
    public void Dispose() { }

    public void Emit(string eventType, Dictionary<string, object> payload, DateTimeOffset at)
    {
        // If Emit runs before InitializeAsync, the event carries empty DeviceId and DeviceType.
        var e = new DeviceEvent(Guid.NewGuid(), "test", DeviceId, DeviceType, null, eventType, payload, at);
        // Iterating over a copy lets an observer unsubscribe inside OnNext without breaking the
        // loop over _observers.
        foreach (var observer in _observers.ToList()) observer.OnNext(e);
    }

    public IDisposable Subscribe(IObserver<DeviceEvent> observer)
    {
        _observers.Add(observer);
        // Disposing the returned handle removes this observer, so later Emit calls no longer reach
        // it.
        return new Unsubscriber(() => _observers.Remove(observer));
    }

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
