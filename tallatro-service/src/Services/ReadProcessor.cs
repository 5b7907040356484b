using System.Text.Json;
using Microsoft.Extensions.Logging;
using tallatro_service.Models;

namespace tallatro_service.Services;

/// <summary>
/// Turns a provider's card.uid event into a read: UID byte order, lock time, read history,
/// offline queue and the events the app's pages refresh on.
/// </summary>
public sealed class ReadProcessor
{
    private readonly ConfigStore _config;
    private readonly ReadHistory _history;
    private readonly OfflineQueue _queue;
    private readonly EventBroadcaster _events;
    private readonly ILogger<ReadProcessor> _logger;
    private readonly Dictionary<string, DateTimeOffset> _lastCounted = new();

    public ReadProcessor(ConfigStore config, ReadHistory history, OfflineQueue queue, EventBroadcaster events, ILogger<ReadProcessor> logger)
    {
        _config = config;
        _history = history;
        _queue = queue;
        _events = events;
        _logger = logger;
    }

    public async Task ProcessAsync(DeviceConfig device, DeviceEvent e)
    {
        try
        {
            var raw = PayloadString(e.Payload, "uid");
            if (string.IsNullOrWhiteSpace(raw)) return;
            device.Parameters.TryGetValue("UidFormat", out var format);
            var uid = ApplyUidFormat(raw, format);

            // The lock time runs from the last read that counted, so a card held on the reader
            // counts again once the time is over.
            var key = device.Id + "|" + uid;
            var lockTime = TimeSpan.FromSeconds(_config.Current.Rfid.UidDebounceSeconds);
            lock (_lastCounted)
            {
                if (_lastCounted.TryGetValue(key, out var last) && e.TimestampUtc - last < lockTime) return;
                _lastCounted[key] = e.TimestampUtc;
            }

            var payload = new Dictionary<string, object>(e.Payload) { ["uid"] = uid };
            var read = e with
            {
                DeviceId = device.Id,
                DeviceType = device.Type,
                SiteId = Guid.TryParse(device.SiteId, out var site) ? site : null,
                Payload = payload,
            };
            await _history.AddAsync(read.EventId.ToString(), device.Id, device.Type, uid, read.TimestampUtc, "queued");
            await _queue.EnqueueAsync(read);
            _events.Publish(read);
            _events.Publish("read.changed", device.Id);
            _events.Publish("queue.changed", device.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[ReadProcessor] Card read of device {DeviceId} was not recorded", device.Id);
        }
    }

    /// <summary>
    /// The raw UID comes most significant byte first; the device's UidFormat says how this reader
    /// delivers it compared with what m1member expects. A UID that is not whole hex bytes stays as
    /// it is.
    /// </summary>
    public static string ApplyUidFormat(string rawUid, string? format)
    {
        var hex = string.Concat(rawUid.Where(c => c is not (':' or '-' or ' '))).ToUpperInvariant();
        if (hex.Length == 0 || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit)) return rawUid.Trim();

        var bytes = Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2)).ToList();
        var trimmed = format?.Trim() ?? "";
        if (trimmed.Equals("LsbFirst", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("WordSwap16AndLsbFirst", StringComparison.OrdinalIgnoreCase))
        {
            bytes.Reverse();
        }
        if (trimmed.Equals("WordSwap16", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("WordSwap16AndLsbFirst", StringComparison.OrdinalIgnoreCase))
        {
            // The 16-bit words change places, each keeping its own byte order.
            bytes = bytes.Chunk(2).Reverse().SelectMany(w => w).ToList();
        }
        return string.Concat(bytes);
    }

    /// <summary>
    /// Payload values are strings from providers, or JsonElements once an event went through JSON.
    /// </summary>
    public static string? PayloadString(Dictionary<string, object> payload, string key)
    {
        if (!payload.TryGetValue(key, out var value) || value is null) return null;
        if (value is JsonElement element) return element.ValueKind == JsonValueKind.Null ? null : element.ToString();
        return value.ToString();
    }
}
