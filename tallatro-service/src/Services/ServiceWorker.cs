using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace tallatro_service.Services;

/// <summary>
/// Starts the service's parts in the order they depend on each other: the events pipe before the
/// devices (whose first events go out on it), the RPC pipe before the devices too, so the app can
/// connect while a slow reader starts, and the heartbeat last, so its first report sees the
/// providers.
/// </summary>
public sealed class ServiceWorker : IHostedService
{
    private readonly ConfigStore _config;
    private readonly EventBroadcaster _events;
    private readonly DeviceManager _devices;
    private readonly HeartbeatService _heartbeat;
    private readonly JsonRpcPipeServer _rpc;
    private readonly ILogger<ServiceWorker> _logger;

    public ServiceWorker(ConfigStore config, EventBroadcaster events, DeviceManager devices, HeartbeatService heartbeat,
        JsonRpcPipeServer rpc, ILogger<ServiceWorker> logger)
    {
        _config = config;
        _events = events;
        _devices = devices;
        _heartbeat = heartbeat;
        _rpc = rpc;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[ServiceWorker] Starting with data folder {BaseDir}", ServicePaths.BaseDir);
        _events.Start();
        _rpc.Start();
        foreach (var device in _config.Current.Devices) await _devices.RestartAsync(device);
        _heartbeat.Start();
    }

    /// <summary>
    /// The host disposes the parts afterwards, newest first: the RPC pipe, the heartbeat, the
    /// devices, then the events pipe.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("[ServiceWorker] Stopping");
        return Task.CompletedTask;
    }
}
