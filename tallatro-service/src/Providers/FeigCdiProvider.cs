/*
 * Drives one FEIG reader over TCP or USB. InitializeAsync must run before StartAsync, which starts
 * a background loop that connects, polls the reader's inventory and turns the difference between
 * two polls into card.uid and card.removed events. StopAsync or Dispose cancels that loop. The
 * loop publishes the live connection in a volatile field; LED, beep, relay and UID methods read it
 * once and answer false or "" while it is null. Connection changes go out as
 * device.status.changed, and only when the state differs from the last report. Two static helpers
 * serve the app without an instance: a network connection test and a USB scan.
 */
using System.Reactive.Subjects;
using System.Text.Json.Serialization;
using FeigReader;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using tallatro_service.Helpers;
using tallatro_service.Interfaces;
using tallatro_service.Models;

namespace tallatro_service.Providers;

/// <summary>One reader found by discoverFeigUsbReaders, in the shape AddDevicePage parses.</summary>
public sealed record FeigUsbReader(
    [property: JsonPropertyName("scanIndex")] string ScanIndex,
    [property: JsonPropertyName("readerType")] string ReaderType,
    [property: JsonPropertyName("displayName")] string DisplayName);

/// <summary>
/// A FEIG reader over the network or USB (device type FEIG_CDI). The reader only answers what is
/// in its field, so the provider polls its inventory and turns arrivals into card.uid and
/// departures into card.removed.
/// </summary>
public sealed class FeigCdiProvider : IDeviceProvider
{
    /// <summary>
    /// This port is used when the Port parameter is missing or not a number. TestConnectionAsync
    /// also uses it when no port is given.
    /// </summary>
    private const int DefaultPort = 10001;
    /// <summary>
    /// A card that enters and leaves the field between two polls raises no event.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// This pause follows every failed open or lost connection before the next attempt.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly ILogger _logger;
    /// <summary>
    /// The subject does not buffer, so an event emitted before anyone subscribes is lost.
    /// </summary>
    private readonly Subject<DeviceEvent> _events = new();
    private DeviceConfig _config = new();
    private bool _usb;
    private string _ip = "";
    private int _port = DefaultPort;
    private uint _scanIndex;
    private int _switchOutput = 1;
    /// <summary>
    /// The loop task writes this field and command methods read it from other threads; null means
    /// no reader is connected.
    /// </summary>
    private volatile ReaderConnection? _connection;
    private CancellationTokenSource? _stop;
    private Task? _loop;
    /// <summary>
    /// Holds the "active|reasonCode" key of the last reported status, which ReportStatus compares
    /// against.
    /// </summary>
    private string? _lastStatus;

    public FeigCdiProvider(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    public string DeviceId => _config.Id;
    public string DeviceType => "FEIG_CDI";
    public bool IsConnected => _connection != null;
    public IObservable<DeviceEvent> Events => _events;

    private string Where => _usb ? $"am USB (Geräte-ID {_scanIndex})" : $"unter {_ip}:{_port}";

    public Task InitializeAsync(DeviceConfig config, CancellationToken cancellationToken = default)
    {
        _config = config;
        var parameters = config.Parameters;
        // The comparison ignores case; any other value, or none, means a network reader.
        _usb = string.Equals(parameters.GetValueOrDefault("ConnectionType"), "Usb", StringComparison.OrdinalIgnoreCase);
        // StartAsync refuses to start a network reader when _ip is left empty here.
        DeviceConfigParameters.TryGetNetworkIp(parameters, out _ip);
        _port = int.TryParse(parameters.GetValueOrDefault("Port"), out var port) ? port : DefaultPort;
        // A missing, non-numeric or negative value gives scan index 0.
        _scanIndex = uint.TryParse(parameters.GetValueOrDefault("FeigUsbScanIndex"), out var index) ? index : 0;
        // The app stores "Relay1"/"Relay2"; the trailing digit is the reader's relay number.
        var output = parameters.GetValueOrDefault("FeigSwitchOutput") ?? "";
        // For example, "Relay2" gives relay 2, while "" or "RelayX" gives 1. "Relay0" gives 0, for
        // which SwitchOutputAsync answers false.
        _switchOutput = output.Length > 0 && char.IsDigit(output[^1]) ? output[^1] - '0' : 1;
        return Task.CompletedTask;
    }

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // No loop is started here, so IsConnected stays false and the only event is one
        // reader_not_found status.
        if (!_usb && _ip.Length == 0)
        {
            ReportStatus(false, "reader_not_found", "Für den FEIG-Leser ist keine IP-Adresse eingetragen.");
            return Task.CompletedTask;
        }
        // StartAsync returns at once; the connection is made in the background.
        _stop = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_stop.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling ends the loop at its next awaited open or delay. Awaiting the loop waits
        // until it has disposed the connection.
        _stop?.Cancel();
        if (_loop != null)
            await _loop;
        _loop = null;
    }

    public async Task<bool> ControlLedBuzzerAsync(bool ledOn, bool buzzerOn, int durationMs = 100, CancellationToken cancellationToken = default, string? ledColor = null)
    {
        return await RunCommandAsync(async connection =>
        {
            // Any colour other than "Red" (in any case), including null, lights green. The LED and
            // the beep run one after the other with the same duration.
            if (ledOn)
                await connection.SetLedAsync(string.Equals(ledColor, "Red", StringComparison.OrdinalIgnoreCase) ? "Red" : "Green", durationMs, cancellationToken);
            if (buzzerOn)
                await connection.BeepAsync(durationMs, cancellationToken);
        });
    }

    public async Task<string> ReadUidAsync(CancellationToken cancellationToken = default)
    {
        var connection = _connection;
        // Takes one extra inventory on demand. It gives "" when no reader is connected or no card
        // is in the field; with several cards, the first the reader lists is returned.
        return connection == null ? "" : (await connection.InventoryAsync(cancellationToken)).FirstOrDefault() ?? "";
    }

    /// <summary>openDoor/unlockDevice switch the configured output; any other command signals.</summary>
    public Task<bool> ExecuteDeviceCommandAsync(string commandType, int durationMs = 1500, CancellationToken cancellationToken = default, string? ledColor = null)
    {
        // For example, "openDoor" switches the configured relay for durationMs, and any other
        // command type lights the LED and beeps.
        return commandType is "openDoor" or "unlockDevice"
            ? SwitchOutputAsync(null, durationMs, cancellationToken)
            : ControlLedBuzzerAsync(true, true, durationMs, cancellationToken, ledColor);
    }

    /// <summary>
    /// executeDeviceCommand calls this when the app names a relay ("1" or "2", TestPage's relay
    /// buttons); without one the device's FeigSwitchOutput is switched.
    /// </summary>
    public Task<bool> SwitchOutputAsync(string? output, int durationMs, CancellationToken cancellationToken = default)
    {
        // Worked cases: null gives _switchOutput, "2" gives 2, and "3" or "Relay1" gives 0, which
        // answers false without contacting the reader.
        var relay = output == null ? _switchOutput : output is "1" or "2" ? output[0] - '0' : 0;
        if (relay == 0)
            return Task.FromResult(false);
        return RunCommandAsync(connection => connection.SwitchOutputAsync(relay, durationMs, cancellationToken));
    }

    public void Dispose()
    {
        // Waits up to 5 s for the loop and swallows an AggregateException from a faulted loop. The
        // connection is then disposed and subscribers receive OnCompleted.
        _stop?.Cancel();
        try { _loop?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        _connection?.Dispose();
        _events.OnCompleted();
        _events.Dispose();
    }

    /// <summary>The app's connection test: network only, as AddDevicePage offers it.</summary>
    public static async Task<(bool Success, string Message)> TestConnectionAsync(string? connectionType, string? ipAddress, string? port, string? readerType, CancellationToken cancellationToken = default)
    {
        // A null connection type counts as Network.
        if (!string.Equals(connectionType ?? "Network", "Network", StringComparison.OrdinalIgnoreCase))
            return (false, "Der Verbindungstest ist nur für FEIG-Leser im Netzwerk möglich.");
        if (string.IsNullOrWhiteSpace(ipAddress))
            return (false, "Bitte geben Sie die FEIG-IP-Adresse ein.");
        // A blank port becomes 10001, while "0", "70000" or "abc" are rejected before any
        // connection is tried.
        if (!int.TryParse(string.IsNullOrWhiteSpace(port) ? $"{DefaultPort}" : port, out var portNumber) || portNumber is < 1 or > 65535)
            return (false, $"Ungültiger Port „{port}“.");
        var at = $"{ipAddress.Trim()}:{portNumber}";
        try
        {
            // The using disposes the test connection on every return path.
            using var connection = await ReaderConnection.OpenNetworkAsync(ipAddress.Trim(), portNumber, cancellationToken);
            // The type is checked only when one is given, trimmed and ignoring case.
            if (!string.IsNullOrWhiteSpace(readerType) && !string.Equals(connection.ReaderType, readerType.Trim(), StringComparison.OrdinalIgnoreCase))
                return (false, $"Unter {at} antwortet ein FEIG-Leser vom Typ {connection.ReaderType}, nicht {readerType.Trim()}.");
            return (true, $"FEIG-Leser {connection.ReaderType} (Seriennummer {connection.SerialNumber}) unter {at} erreichbar.");
        }
        catch (ReaderException)
        {
            // Only ReaderException becomes a failure message; cancellation and other exceptions
            // reach the caller.
            return (false, $"Kein FEIG-Leser unter {at} erreichbar.");
        }
    }

    public static async Task<IReadOnlyList<FeigUsbReader>> DiscoverUsbReadersAsync(CancellationToken cancellationToken = default)
    {
        var readers = await ReaderConnection.ScanUsbAsync(cancellationToken);
        // ScanIndex is turned into a string because device parameters are strings; InitializeAsync
        // parses FeigUsbScanIndex back with uint.TryParse.
        return readers
            .Select(r => new FeigUsbReader($"{r.ScanIndex}", r.ReaderType, $"FEIG {r.ReaderType} (Geräte-ID {r.ScanIndex}, Seriennummer {r.SerialNumber})"))
            .ToList();
    }

    private async Task<bool> RunCommandAsync(Func<ReaderConnection, Task> command)
    {
        // The command keeps the connection it read even if the loop replaces the field meanwhile.
        // Only ReaderException is turned into false.
        var connection = _connection;
        if (connection == null)
            return false;
        try
        {
            await command(connection);
            return true;
        }
        catch (ReaderException e)
        {
            _logger.LogWarning("FEIG {DeviceId}: command failed: {Message}", DeviceId, e.Message);
            return false;
        }
    }

    /// <summary>
    /// Connects, polls until the reader fails, then retries. A reader never reached is
    /// reader_not_found; one lost after it answered is disconnected.
    /// </summary>
    private async Task RunAsync(CancellationToken stop)
    {
        // This flag is never reset, so once any open has succeeded, every later failure is
        // reported as disconnected, including failed reconnects.
        var everConnected = false;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // The open sits inside the try, so a failed open takes the same log, status and
                // retry path as a lost connection.
                _connection = _usb
                    ? await ReaderConnection.OpenUsbAsync(_scanIndex, stop)
                    : await ReaderConnection.OpenNetworkAsync(_ip, _port, stop);
                everConnected = true;
                _logger.LogInformation("FEIG {DeviceId}: connected to {ReaderType} {Where}", DeviceId, _connection.ReaderType, Where);
                ReportStatus(true, null, null);
                // The set starts empty on each connection. Cards already in the field are
                // therefore reported again as card.uid, and cards present when the link drops get
                // no card.removed.
                var inField = new HashSet<string>();
                // This loop is left only through an exception: a failed inventory or a cancelled
                // delay.
                while (true)
                {
                    // Worked example: with inField {A, B} and a poll giving {B, C}, C raises
                    // card.uid and A raises card.removed.
                    var now = (await _connection.InventoryAsync(stop)).ToHashSet();
                    foreach (var uid in now.Except(inField))
                        Emit("card.uid", new() { ["uid"] = uid });
                    foreach (var uid in inField.Except(now))
                        Emit("card.removed", new() { ["uid"] = uid });
                    inField = now;
                    await Task.Delay(PollInterval, stop);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Because of the when filter, a cancellation that does not come from stop falls to
                // the general catch and is retried.
                break;
            }
            catch (Exception e)
            {
                _logger.LogWarning("FEIG {DeviceId}: {Message}", DeviceId, e.Message);
                // The failed connection is disposed and cleared before the retry, so IsConnected
                // turns false right away.
                _connection?.Dispose();
                _connection = null;
                if (everConnected)
                    ReportStatus(false, "disconnected", $"Verbindung zum FEIG-Leser {Where} unterbrochen.");
                else
                    ReportStatus(false, "reader_not_found", _usb ? $"Kein FEIG-Leser {Where} gefunden." : $"Kein FEIG-Leser {Where} erreichbar.");
            }
            // Cancellation during the pause ends the loop without another attempt.
            try { await Task.Delay(RetryDelay, stop); } catch (OperationCanceledException) { break; }
        }
        // This is reached only after cancellation.
        _connection?.Dispose();
        _connection = null;
    }

    /// <summary>Only changes are reported, so a retry loop doesn't repeat the same state.</summary>
    private void ReportStatus(bool active, string? reasonCode, string? reason)
    {
        // The key ignores the message text. Two reader_not_found failures with different wording
        // emit once, while reconnecting after "disconnected" emits "active".
        var status = $"{active}|{reasonCode}";
        if (status == _lastStatus)
            return;
        _lastStatus = status;
        // When the status is active, the reason code and reason are stored as null values in the
        // payload.
        Emit("device.status.changed", new()
        {
            ["status"] = active ? "active" : "inactive",
            ["statusReasonCode"] = reasonCode!,
            ["statusReason"] = reason!
        });
    }

    private void Emit(string eventType, Dictionary<string, object> payload)
    {
        // A null or non-GUID SiteId gives a null siteId rather than an error.
        var siteId = Guid.TryParse(_config.SiteId, out var site) ? site : (Guid?)null;
        // Each event gets a new GUID and a UTC timestamp taken at emission.
        _events.OnNext(new DeviceEvent(Guid.NewGuid(), "tallatro-service", DeviceId, DeviceType, siteId, eventType, payload, DateTimeOffset.UtcNow));
    }
}
