using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using tallatro_service.Services;

namespace tallatro_service.Providers;

/// <summary>
/// Server of tallatro-gantner-adapter-events, shared by all Gantner devices while at least one is
/// started. The adapter connects once per card, writes one JSON line and closes; the card goes to the
/// configured device it matches.
/// </summary>
internal static class GantnerAdapterEventServer
{
    private const string PipeName = "tallatro-gantner-adapter-events";
    private static readonly List<GantnerDirectConnectProvider> Providers = [];
    private static CancellationTokenSource? _running;
    private static ILogger? _logger;

    public static void Register(GantnerDirectConnectProvider provider, ILogger logger)
    {
        lock (Providers)
        {
            Providers.Add(provider);
            _logger = logger;
            if (_running != null)
                return;
            _running = new CancellationTokenSource();
            // The adapter gives up after 250 ms, so an instance must always be listening.
            PipeFactory.AcceptAsync(PipeName, PipeDirection.In, connected => _ = Task.Run(() => ReadAsync(connected)),
                logger, _running.Token);
        }
    }

    public static void Unregister(GantnerDirectConnectProvider provider)
    {
        lock (Providers)
        {
            if (!Providers.Remove(provider) || Providers.Count > 0)
                return;
            _running?.Cancel();
            _running = null;
        }
    }

    private static async Task ReadAsync(NamedPipeServerStream connection)
    {
        try
        {
            await using (connection)
            {
                using var reader = new StreamReader(connection);
                string? line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        Dispatch(JsonSerializer.Deserialize<AdapterCardEvent>(line));
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Gantner adapter events: a message could not be read.");
        }
    }

    private static void Dispatch(AdapterCardEvent? card)
    {
        if (card == null || string.IsNullOrWhiteSpace(card.Uid))
            return;
        GantnerDirectConnectProvider? target;
        lock (Providers)
        {
            // As the adapter does for commands: a device matched by its keys, else the only device of that type.
            target = Providers.FirstOrDefault(p => p.Matches(card));
            if (target == null)
            {
                var sameType = Providers.Where(p => string.Equals(p.GantnerDeviceType, card.DeviceType, StringComparison.OrdinalIgnoreCase)).ToList();
                target = sameType.Count == 1 ? sameType[0] : null;
            }
        }
        if (target == null)
        {
            _logger?.LogWarning("Gantner adapter events: card {Uid} from {DeviceType} {RemoteLocation} {SerialNumber} matches no configured device.",
                card.Uid, card.DeviceType, card.RemoteLocation, card.SerialNumber);
            return;
        }
        target.OnCard(card);
    }
}

/// <summary>One line of the adapter's GantnerAdapterEventPublisher; every value is a string.</summary>
internal sealed record AdapterCardEvent(
    string? DeviceUniqueId,
    string? DeviceType,
    string? DeviceName,
    string? RemoteLocation,
    string? SerialNumber,
    string? TcpPort,
    string? Address,
    string? Uid,
    string? EventName,
    string? TimestampUtc);
