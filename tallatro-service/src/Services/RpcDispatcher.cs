using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting.WindowsServices;
using tallatro_service.Interfaces;
using tallatro_service.Models;
using tallatro_service.Providers;

namespace tallatro_service.Services;

/// <summary>
/// The methods of the pipe "tallatro-service", one case each; results are serialized in camelCase,
/// the names the app's pages read.
/// </summary>
public sealed class RpcDispatcher
{
    private readonly ConfigStore _config;
    private readonly DeviceManager _devices;
    private readonly ReadHistory _history;
    private readonly OfflineQueue _queue;
    private readonly EventBroadcaster _events;
    private readonly HeartbeatService _heartbeat;
    private readonly EventPublisher _publisher;
    private readonly Stopwatch _uptime = Stopwatch.StartNew();

    public RpcDispatcher(ConfigStore config, DeviceManager devices, ReadHistory history, OfflineQueue queue,
        EventBroadcaster events, HeartbeatService heartbeat, EventPublisher publisher)
    {
        _config = config;
        _devices = devices;
        _history = history;
        _queue = queue;
        _events = events;
        _heartbeat = heartbeat;
        _publisher = publisher;
    }

    /// <summary>
    /// p may be any JSON value; anything but an object counts as "no parameters". Unknown methods
    /// answer -32601, and missing or mistyped parameters answer -32602.
    /// </summary>
    public async Task<object?> DispatchAsync(string method, JsonElement p, CancellationToken ct)
    {
        switch (method)
        {
            case "getStatus":
                return new
                {
                    running = true,
                    hostMode = WindowsServiceHelpers.IsWindowsService() ? "windowsService" : "console",
                    version = typeof(RpcDispatcher).Assembly.GetName().Version?.ToString(),
                    uptimeSeconds = (long)_uptime.Elapsed.TotalSeconds,
                };
            case "getConfig":
                return GetConfigView();
            case "getDevices":
                // Lists the configured devices, not the started providers, so a device that never
                // started still appears with whatever status _devices reports for it.
                return _config.Current.Devices.Select(d =>
                {
                    var status = _devices.GetStatus(d.Id);
                    return new
                    {
                        deviceId = d.Id, deviceType = d.Type, siteId = d.SiteId, name = d.Name, parameters = d.Parameters,
                        status = status.Status, statusReasonCode = status.StatusReasonCode, statusReason = status.StatusReason,
                    };
                }).ToList();
            case "addDevice":
                return await AddDeviceAsync(Required<DeviceConfig>(p, "device"));
            case "updateDevice":
                return await UpdateDeviceAsync(Required<string>(p, "deviceId"), Required<DeviceConfig>(p, "device"));
            case "removeDevice":
                return await RemoveDeviceAsync(Required<string>(p, "deviceId"));
            case "setRfidSettings":
                // Required is limited to reference types, so a nullable value goes through
                // Optional and throws Missing itself.
                var seconds = Optional<double?>(p, "uidDebounceSeconds") ?? throw Missing("uidDebounceSeconds");
                ApplyConfig(c => c.Rfid.UidDebounceSeconds = seconds);
                return true;
            case "setDirectConnectSettings":
                // Every field that is absent or null keeps its stored value, so none of them can
                // be cleared to null through this call.
                ApplyConfig(c =>
                {
                    var dc = c.DirectConnect;
                    dc.Enabled = Optional<bool?>(p, "enabled") ?? dc.Enabled;
                    dc.Host = Optional<string>(p, "host") ?? dc.Host;
                    dc.Port = Optional<int?>(p, "port") ?? dc.Port;
                    dc.ClientName = Optional<string>(p, "clientName") ?? dc.ClientName;
                    // The app sends the password only when one was typed in.
                    dc.Password = Optional<string>(p, "password") ?? dc.Password;
                });
                return true;
            case "getReadHistory":
                // limit is 200 when absent or null. The deviceId and result filters are passed as
                // null when absent.
                var limit = Optional<int?>(p, "limit") ?? 200;
                return new { reads = await _history.GetAsync(limit, Optional<string>(p, "deviceId"), Optional<string>(p, "result")) };
            case "clearReadHistory":
                await _history.ClearAsync();
                _events.Publish("read.changed", null);
                return true;
            case "getQueueStats":
                // The failed entries are counted in the queue size, so size excludes them: 12
                // queued with 3 failed answers size 9 and failed 3.
                var failed = await _queue.GetFailedCountAsync(ct);
                return new { size = await _queue.GetQueueSizeAsync(ct) - failed, failed };
            case "controlLedBuzzer":
                // When absent, the LED and buzzer are off, the duration is 100 ms and the colour
                // is null.
                return await DeviceCommandAsync(Required<string>(p, "deviceId"), provider => provider.ControlLedBuzzerAsync(
                    Optional<bool?>(p, "ledOn") ?? false, Optional<bool?>(p, "buzzerOn") ?? false, Optional<int?>(p, "durationMs") ?? 100,
                    ct, Optional<string>(p, "ledColor")));
            case "executeDeviceCommand":
                // "output" (relay 1/2) has no counterpart in IDeviceProvider: a FEIG reader takes it through
                // its own SwitchOutputAsync, other providers pick their output.
                var output = Optional<string>(p, "output");
                // output only counts for a FeigCdiProvider; otherwise commandType is required. A
                // missing commandType is thrown inside the command, so DeviceCommandAsync returns
                // it as {success: false} rather than as an RPC error.
                return await DeviceCommandAsync(Required<string>(p, "deviceId"), provider => output != null && provider is FeigCdiProvider feig
                    ? feig.SwitchOutputAsync(output, Optional<int?>(p, "durationMs") ?? 1500, ct)
                    : provider.ExecuteDeviceCommandAsync(Required<string>(p, "commandType"), Optional<int?>(p, "durationMs") ?? 1500, ct));
            case "testFeigConnection":
                var (success, message) = await FeigCdiProvider.TestConnectionAsync(Optional<string>(p, "connectionType"),
                    Optional<string>(p, "ipAddress"), Optional<string>(p, "port"), Optional<string>(p, "readerType"), ct);
                return new { success, message };
            case "discoverFeigUsbReaders":
                return await FeigCdiProvider.DiscoverUsbReadersAsync(ct);
            case "discoverPcscReaders":
                // Only InvalidOperationException is mapped to -32000; any other exception passes
                // out unchanged.
                try
                {
                    return PcscDeviceProvider.DiscoverReaders();
                }
                catch (InvalidOperationException ex)
                {
                    // A PC/SC failure is the machine's state, not a fault of the service.
                    throw new JsonRpcException(-32000, ex.Message);
                }
            case "registerM1Member":
                // The code is trimmed before the exchange. A code of only spaces becomes "" and is
                // still sent.
                await RegisterM1MemberAsync(Required<string>(p, "registrationCode").Trim(), ct);
                return true;
            case "disconnectM1Member":
                // The credentials are cleared to "" rather than null; GetConfigView then reports
                // clientSecretSet as false.
                ApplyConfig(c =>
                {
                    c.M1Member.ClientId = "";
                    c.M1Member.ClientSecret = "";
                });
                return true;
            default:
                throw new JsonRpcException(-32601, $"Unbekannte Methode „{method}“.");
        }
    }

    /// <summary>
    /// Saves the change and hands the new settings to the heartbeat, which reports the device list.
    /// </summary>
    private ServiceConfig ApplyConfig(Action<ServiceConfig> change)
    {
        // The config is saved first, and the heartbeat and publisher then get the same updated
        // object. If change throws, ApplyConfig leaves before either of them is reloaded.
        var updated = _config.Update(change);
        _heartbeat.ReloadConfig(updated);
        _publisher.ReloadConfig(updated);
        return updated;
    }

    /// <summary>
    /// Secrets leave the service only as flags; the heartbeat state is added live.
    /// </summary>
    private JsonNode GetConfigView()
    {
        var config = _config.Current;
        // The view looks up "m1member" and "directConnect" by their serialized names. If those
        // names change, the null-forgiving accesses below throw.
        var view = JsonSerializer.SerializeToNode(config)!.AsObject();
        var m1 = view["m1member"]!.AsObject();
        m1.Remove("clientSecret");
        m1["clientSecretSet"] = !string.IsNullOrEmpty(config.M1Member.ClientSecret);
        m1["connectionOnline"] = _heartbeat.IsOnline;
        // Null until a heartbeat has been sent. The kind is forced to Utc so that the "O" format
        // writes a Z suffix instead of no offset.
        m1["lastHeartbeatSentUtc"] = _heartbeat.LastHeartbeatSent is DateTime sent
            ? DateTime.SpecifyKind(sent, DateTimeKind.Utc).ToString("O") : null;
        var dc = view["directConnect"]!.AsObject();
        dc.Remove("password");
        dc["passwordSet"] = !string.IsNullOrEmpty(config.DirectConnect.Password);
        return view;
    }

    /// <summary>
    /// Returns only after a heartbeat with the new credentials, because the app reads
    /// connectionOnline right afterwards to tell whether m1member confirmed the coupling.
    /// </summary>
    private async Task RegisterM1MemberAsync(string registrationCode, CancellationToken ct)
    {
        (string ClientId, string ClientSecret)? credentials;
        try
        {
            // ExchangeAsync gives null for a refused code. Network errors, timeouts, bad JSON, and
            // also a cancelled ct (as a TaskCanceledException) all become -32000.
            credentials = await M1MemberRegistration.ExchangeAsync(_config.Current.M1Member.BaseUrl, registrationCode, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            throw new JsonRpcException(-32000, $"m1member ist nicht erreichbar: {ex.Message}");
        }
        if (credentials is not { } issued)
        {
            throw new JsonRpcException(-32602, "m1member hat den Registrierungscode nicht angenommen. Bitte den Code prüfen.");
        }
        // The credentials are stored before the heartbeat, so they stay saved even if the
        // heartbeat call then throws.
        ApplyConfig(c =>
        {
            c.M1Member.ClientId = issued.ClientId;
            c.M1Member.ClientSecret = issued.ClientSecret;
        });
        await _heartbeat.SendHeartbeatNowAsync();
    }

    private async Task<DeviceConfig> AddDeviceAsync(DeviceConfig device)
    {
        // A null or blank id becomes "", and then a generated id: the type plus the first 8 hex
        // digits of a dash-less GUID, e.g. "FEIG_CDI-3f2a9c1b".
        device.Id = device.Id?.Trim() ?? "";
        // FEIG and Gantner devices may come without an id from the app.
        if (device.Id.Length == 0) device.Id = $"{device.Type}-{Guid.NewGuid().ToString("N")[..8]}";
        device.Parameters ??= new();
        ApplyConfig(c =>
        {
            // The duplicate check runs against the list being updated; throwing here leaves before
            // Add.
            if (c.Devices.Any(d => d.Id == device.Id))
                throw new JsonRpcException(-32602, $"Ein Gerät mit der ID „{device.Id}“ ist bereits eingerichtet.");
            c.Devices.Add(device);
        });
        // The provider restarts only after the device is saved, and the change event follows the
        // restart.
        await _devices.RestartAsync(device);
        _events.Publish("device.changed", device.Id);
        return device;
    }

    /// <summary>
    /// Id and type stay as stored; the app cannot change them while editing.
    /// </summary>
    private async Task<DeviceConfig> UpdateDeviceAsync(string deviceId, DeviceConfig device)
    {
        DeviceConfig? stored = null;
        ApplyConfig(c =>
        {
            // stored is assigned inside the lambda. ApplyConfig returns only after this succeeds,
            // hence the ! below. The id and type sent in the request are ignored.
            stored = c.Devices.FirstOrDefault(d => d.Id == deviceId) ?? throw UnknownDevice(deviceId);
            stored.Name = device.Name;
            stored.SiteId = device.SiteId;
            stored.Parameters = device.Parameters ?? new();
        });
        await _devices.RestartAsync(stored!);
        _events.Publish("device.changed", deviceId);
        return stored!;
    }

    private async Task<bool> RemoveDeviceAsync(string deviceId)
    {
        ApplyConfig(c =>
        {
            // Every entry with this id is removed; zero matches means an unknown device.
            if (c.Devices.RemoveAll(d => d.Id == deviceId) == 0) throw UnknownDevice(deviceId);
        });
        await _devices.StopAsync(deviceId);
        _events.Publish("device.changed", deviceId);
        return true;
    }

    /// <summary>
    /// Runs a command on the device's provider and answers {success, error} as the test page reads it.
    /// </summary>
    private async Task<object> DeviceCommandAsync(string deviceId, Func<IDeviceProvider, Task<bool>> command)
    {
        // An id missing from the config is an RPC error (-32602). A configured device without a
        // running provider answers success false instead.
        if (_config.Current.Devices.All(d => d.Id != deviceId)) throw UnknownDevice(deviceId);
        if (!_devices.Providers.TryGetValue(deviceId, out var provider))
            return new { success = false, error = $"Das Gerät „{deviceId}“ ist nicht gestartet." };
        try
        {
            // A false result and an exception both become success false; the exception's message
            // is passed to the app.
            return await command(provider)
                ? new { success = true, error = (string?)null }
                : new { success = false, error = (string?)"Das Gerät hat den Befehl nicht ausgeführt. Details im Dienstprotokoll." };
        }
        catch (Exception ex)
        {
            return new { success = false, error = $"Der Befehl ist fehlgeschlagen: {ex.Message}" };
        }
    }

    private static JsonRpcException UnknownDevice(string deviceId) =>
        new(-32602, $"Das Gerät „{deviceId}“ ist nicht eingerichtet.");

    private static JsonRpcException Missing(string name) => new(-32602, $"Der Parameter „{name}“ fehlt.");

    private static T Required<T>(JsonElement p, string name) where T : class => Optional<T>(p, name) ?? throw Missing(name);

    private static T? Optional<T>(JsonElement p, string name)
    {
        // An explicit null counts as absent. A mistyped value, e.g. "port":"80" for int?, throws
        // JsonException and is answered with -32602.
        if (p.ValueKind != JsonValueKind.Object || !p.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return default;
        try
        {
            return value.Deserialize<T>();
        }
        catch (JsonException)
        {
            throw new JsonRpcException(-32602, $"Der Parameter „{name}“ hat einen ungültigen Wert.");
        }
    }
}
