using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using tallatro_service.Interfaces;
using tallatro_service.Models;
using tallatro_service.Providers;

namespace tallatro_service.Services;

public sealed record DeviceStatus(string Status, string? StatusReasonCode, string? StatusReason);

/// <summary>
/// Runs one IDeviceProvider per configured device and routes what the providers report: cards to
/// the ReadProcessor, status and card-removed events to the events pipe.
/// </summary>
public sealed class DeviceManager : IDisposable
{
    private readonly ReadProcessor _reads;
    private readonly EventBroadcaster _events;
    private readonly ILogger<DeviceManager> _logger;
    private readonly ConcurrentDictionary<string, DeviceStatus> _statuses = new();
    private readonly ConcurrentDictionary<string, IDisposable> _subscriptions = new();
    // Restarts run one at a time, so an update arriving while a device starts cannot leave two
    // providers for one reader.
    private readonly SemaphoreSlim _restartLock = new(1, 1);

    public DeviceManager(ReadProcessor reads, EventBroadcaster events, ILoggerFactory loggerFactory)
    {
        _reads = reads;
        _events = events;
        _logger = loggerFactory.CreateLogger<DeviceManager>();
    }

    /// <summary>
    /// Shared with HeartbeatService, which reports each provider's IsConnected to m1member.
    /// </summary>
    public ConcurrentDictionary<string, IDeviceProvider> Providers { get; } = new();

    /// <summary>
    /// The one place that maps a device type to its provider; null when the type has none.
    /// </summary>
    private IDeviceProvider? CreateProvider(DeviceConfig device)
    {
        switch (device.Type)
        {
            case PcscDeviceProvider.Type:
                return new PcscDeviceProvider(_logger);
            case "FEIG_CDI":
                return new FeigCdiProvider(_logger);
            case "GANTNER_DIRECT_CONNECT":
                return new GantnerDirectConnectProvider(_logger);
            default:
                return null;
        }
    }

    /// <summary>
    /// Stops the device's current provider, if any, and starts a new one for the given settings.
    /// </summary>
    public async Task RestartAsync(DeviceConfig device)
    {
        var provider = CreateProvider(device);
        if (provider == null)
        {
            await StopAsync(device.Id);
            _statuses[device.Id] = new DeviceStatus("inactive", null,
                $"Für den Gerätetyp „{device.Type}“ ist kein Treiber vorhanden.");
            return;
        }
        await StartProviderAsync(device, provider);
    }

    /// <summary>
    /// The second half of RestartAsync, once the provider exists.
    /// </summary>
    public async Task StartProviderAsync(DeviceConfig device, IDeviceProvider provider)
    {
        await _restartLock.WaitAsync();
        try
        {
            await StopCoreAsync(device.Id);
            _subscriptions[device.Id] = provider.Events.Subscribe(e => OnProviderEvent(device, e));
            Providers[device.Id] = provider;
            await provider.InitializeAsync(device);
            await provider.StartAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DeviceManager] Device {DeviceId} ({Type}) failed to start", device.Id, device.Type);
            _statuses[device.Id] = new DeviceStatus("inactive", null, $"Gerät konnte nicht gestartet werden: {ex.Message}");
        }
        finally
        {
            _restartLock.Release();
        }
    }

    public async Task StopAsync(string deviceId)
    {
        await _restartLock.WaitAsync();
        try
        {
            await StopCoreAsync(deviceId);
        }
        finally
        {
            _restartLock.Release();
        }
    }

    private async Task StopCoreAsync(string deviceId)
    {
        _statuses.TryRemove(deviceId, out _);
        if (_subscriptions.TryRemove(deviceId, out var subscription)) subscription.Dispose();
        if (!Providers.TryRemove(deviceId, out var provider)) return;
        try
        {
            await provider.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DeviceManager] Device {DeviceId} did not stop cleanly", deviceId);
        }
        provider.Dispose();
    }

    /// <summary>
    /// The last status the provider reported; before any, its IsConnected.
    /// </summary>
    public DeviceStatus GetStatus(string deviceId)
    {
        if (_statuses.TryGetValue(deviceId, out var status)) return status;
        if (Providers.TryGetValue(deviceId, out var provider))
            return new DeviceStatus(provider.IsConnected ? "active" : "inactive", null, null);
        return new DeviceStatus("inactive", null, "Gerät ist nicht gestartet.");
    }

    private void OnProviderEvent(DeviceConfig device, DeviceEvent e)
    {
        switch (e.EventType)
        {
            case "card.uid":
                _ = _reads.ProcessAsync(device, e);
                break;
            case "device.status.changed":
                _statuses[device.Id] = new DeviceStatus(
                    ReadProcessor.PayloadString(e.Payload, "status") ?? "inactive",
                    ReadProcessor.PayloadString(e.Payload, "statusReasonCode"),
                    ReadProcessor.PayloadString(e.Payload, "statusReason"));
                _events.Publish(e with { DeviceId = device.Id, DeviceType = device.Type });
                break;
            default:
                _events.Publish(e with { DeviceId = device.Id, DeviceType = device.Type });
                break;
        }
    }

    public void Dispose()
    {
        foreach (var id in Providers.Keys.ToList()) StopAsync(id).GetAwaiter().GetResult();
    }
}
