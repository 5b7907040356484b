using System.IO.Pipes;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using tallatro_service.Interfaces;
using tallatro_service.Models;

namespace tallatro_service.Providers;

/// <summary>
/// A Gantner terminal run by the obmeNex adapter inside the Direct.Connect host. The adapter starts
/// the terminal itself from config.json; this provider asks it for the terminal's state and sends it
/// commands over tallatro-gantner-adapter-commands, and gets its cards from GantnerAdapterEventServer.
/// </summary>
public sealed class GantnerDirectConnectProvider(ILogger logger) : IDeviceProvider
{
    private const string CommandPipeName = "tallatro-gantner-adapter-commands";
    private static readonly TimeSpan StatusInterval = TimeSpan.FromSeconds(2);

    private readonly Subject<DeviceEvent> _events = new();
    private DeviceConfig _config = new();
    private CancellationTokenSource? _running;
    private bool? _lastConnected;
    private string? _lastReason;

    public string DeviceId => _config.Id;
    public string DeviceType => _config.Type;
    public bool IsConnected { get; private set; }
    public IObservable<DeviceEvent> Events => _events;

    public Task InitializeAsync(DeviceConfig config, CancellationToken cancellationToken = default)
    {
        _config = config;
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_running != null)
            return Task.CompletedTask;
        _running = new CancellationTokenSource();
        GantnerAdapterEventServer.Register(this, logger);
        _ = PollStatusAsync(_running.Token);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        GantnerAdapterEventServer.Unregister(this);
        _running?.Cancel();
        _running = null;
        return Task.CompletedTask;
    }

    public async Task<bool> ControlLedBuzzerAsync(bool ledOn, bool buzzerOn, int durationMs = 100, CancellationToken cancellationToken = default, string? ledColor = null)
    {
        var answer = await SendAsync(new AdapterCommand("controlLedBuzzer") { LedOn = ledOn, BuzzerOn = buzzerOn, LedColor = ledColor ?? "Green", DurationMs = durationMs }, cancellationToken);
        return answer?.Success == true;
    }

    /// <summary>
    /// The adapter opens the door for openDoor and unlockDevice; any other command type gets LED and
    /// buzzer, as IDeviceProvider's default does.
    /// </summary>
    public async Task<bool> ExecuteDeviceCommandAsync(string commandType, int durationMs = 1500, CancellationToken cancellationToken = default, string? ledColor = null)
    {
        if (!string.Equals(commandType, "openDoor", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(commandType, "unlockDevice", StringComparison.OrdinalIgnoreCase))
            return await ControlLedBuzzerAsync(true, true, durationMs, cancellationToken, ledColor);
        var answer = await SendAsync(new AdapterCommand(commandType) { DurationMs = durationMs }, cancellationToken);
        return answer?.Success == true;
    }

    /// <summary>The adapter has no read command, so this waits for the next card the terminal reports.</summary>
    public async Task<string> ReadUidAsync(CancellationToken cancellationToken = default) =>
        (string)(await _events.FirstAsync(e => e.EventType == "card.uid").RunAsync(cancellationToken)).Payload["uid"];

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Whether a card event of the adapter comes from this device, by the keys the adapter itself
    /// matches commands with: Direct.Connect id, serial number, or address with optional port.
    /// </summary>
    internal bool Matches(AdapterCardEvent card)
    {
        var serialNumber = Parameter("SerialNumber");
        var remoteLocation = Parameter("RemoteLocation") ?? Parameter("IpAddress");
        var port = Parameter("TcpPort") ?? Parameter("Port");
        return Same(Parameter("DirectConnectDeviceId"), card.DeviceUniqueId)
            || Same(serialNumber, card.SerialNumber)
            || (Same(remoteLocation, card.RemoteLocation) && (port == null || Same(port, card.TcpPort)));
    }

    /// <summary>GantnerDeviceType as the adapter reads it: GATAccess when not set.</summary>
    internal string GantnerDeviceType => Parameter("GantnerDeviceType") ?? "GATAccess";

    internal void OnCard(AdapterCardEvent card)
    {
        logger.LogInformation("Gantner {DeviceId}: card {Uid} from {EventName}.", DeviceId, card.Uid, card.EventName);
        Publish("card.uid", new Dictionary<string, object>
        {
            ["uid"] = card.Uid ?? "",
            ["directConnectDeviceType"] = card.DeviceType ?? "",
            ["remoteLocation"] = card.RemoteLocation ?? "",
            ["serialNumber"] = card.SerialNumber ?? "",
        });
    }

    private async Task PollStatusAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var answer = await SendAsync(new AdapterCommand("getStatus"), cancellationToken);
            if (cancellationToken.IsCancellationRequested)
                return;
            var connected = answer is { Success: true, Connected: true };
            // Without a reason the app shows its own hint to check Direct.Connect and the network.
            var reason = answer switch
            {
                null => null,
                { Success: false } => "Das Gerät wird vom Direct.Connect-Adapter nicht verwaltet.",
                { Connected: false } => "Das Terminal ist nicht verbunden.",
                _ => null,
            };
            IsConnected = connected;
            if (connected != _lastConnected || reason != _lastReason)
            {
                logger.LogInformation("Gantner {DeviceId}: {Status} {Reason}", DeviceId, connected ? "active" : "inactive",
                    answer == null ? "Direct.Connect-Adapter nicht erreichbar." : reason);
                _lastConnected = connected;
                _lastReason = reason;
                Publish("device.status.changed", new Dictionary<string, object>
                {
                    ["status"] = connected ? "active" : "inactive",
                    ["statusReasonCode"] = answer is { Success: true, Connected: false } ? "disconnected" : null!,
                    ["statusReason"] = reason!,
                });
            }
            try
            {
                await Task.Delay(StatusInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// One command line to the adapter and its answer, which it ends by closing the pipe. Null when
    /// the adapter can't be reached.
    /// </summary>
    private async Task<AdapterAnswer?> SendAsync(AdapterCommand command, CancellationToken cancellationToken)
    {
        command = command with
        {
            DeviceId = DeviceId,
            DirectConnectDeviceId = Parameter("DirectConnectDeviceId"),
            SerialNumber = Parameter("SerialNumber"),
            RemoteLocation = Parameter("RemoteLocation") ?? Parameter("IpAddress"),
            TcpPort = Parameter("TcpPort") ?? Parameter("Port"),
            DeviceType = GantnerDeviceType,
        };
        try
        {
            await using var pipe = new NamedPipeClientStream(".", CommandPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(1000, cancellationToken);
            // The adapter reads one line, so the command must end with a line break.
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(command) + "\n"), cancellationToken);
            await pipe.FlushAsync(cancellationToken);
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var answer = JsonSerializer.Deserialize<AdapterAnswer>(await reader.ReadToEndAsync(cancellationToken));
            if (answer is { Success: false })
                logger.Log(Level(command), "Gantner {DeviceId}: adapter refused {Command}: {Message}", DeviceId, command.Command, answer.Message);
            return answer;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.Log(Level(command), "Gantner {DeviceId}: adapter not reachable for {Command}: {Message}", DeviceId, command.Command, ex.Message);
            return null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    // The status poll runs every few seconds; its outcome is logged when the status changes.
    private static LogLevel Level(AdapterCommand command) => command.Command == "getStatus" ? LogLevel.Debug : LogLevel.Warning;

    private string? Parameter(string name)
    {
        // The adapter reads parameter names ignoring case and treats blank values as missing.
        var value = _config.Parameters.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static bool Same(string? configured, string? reported) =>
        configured != null && string.Equals(configured, reported, StringComparison.OrdinalIgnoreCase);

    private void Publish(string eventType, Dictionary<string, object> payload)
    {
        var deviceEvent = new DeviceEvent(Guid.NewGuid(), "gantner-direct-connect", DeviceId, DeviceType,
            Guid.TryParse(_config.SiteId, out var siteId) ? siteId : null, eventType, payload, DateTimeOffset.UtcNow);
        _events.OnNext(deviceEvent);
    }

    /// <summary>AdapterCommandDto of the adapter; its DataContract reads these PascalCase names.</summary>
    private sealed record AdapterCommand(string Command)
    {
        public string? DeviceId { get; init; }
        public string? DirectConnectDeviceId { get; init; }
        public string? SerialNumber { get; init; }
        public string? RemoteLocation { get; init; }
        public string? TcpPort { get; init; }
        public string? DeviceType { get; init; }
        public bool LedOn { get; init; }
        public string? LedColor { get; init; }
        public bool BuzzerOn { get; init; }
        public int DurationMs { get; init; }
    }

    /// <summary>AdapterCommandResponseDto of the adapter.</summary>
    private sealed record AdapterAnswer(bool Success, string? Message, bool Connected, string? SerialNumber);
}
