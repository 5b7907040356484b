using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using tallatro_service.Models;
using tallatro_service.Providers;
using Xunit;

namespace tallatro.Tests.Pcsc;

/// <summary>
/// Drives the PCSC provider through IDeviceProvider against the PC/SC stand-in (stubs/pcsc), whose
/// readers and cards come from the state file written here.
/// </summary>
public sealed class PcscProviderTests : IDisposable
{
    private const string Reader = "ACS ACR122U PICC Interface 0";
    /// <summary>
    /// Next takes events in arrival order and blocks until one comes, so any unexpected extra event
    /// fails the following assertion.
    /// </summary>
    private readonly BlockingCollection<DeviceEvent> _events = new();
    private readonly PcscDeviceProvider _provider = new(NullLogger.Instance);

    public PcscProviderTests() => SetState(null);

    public void Dispose()
    {
        _provider.StopAsync().Wait(TimeSpan.FromSeconds(5));
        _provider.Dispose();
        SetState(null);
    }

    /// <summary>Writes the stand-in's state file at once (null: Smart Card service not running).</summary>
    internal static void SetState(string? lines)
    {
        // A non-empty TALLATRO_PCSC_STATE picks the file; otherwise it is tallatro-pcsc.txt in the
        // temp folder.
        var path = Environment.GetEnvironmentVariable("TALLATRO_PCSC_STATE") is { Length: > 0 } p ? p : Path.Combine(Path.GetTempPath(), "tallatro-pcsc.txt");
        if (lines == null)
        {
            File.Delete(path);
            return;
        }
        // Writing to a side file and moving it over the target means a reader of the file sees
        // either the old or the new content, never a partial write.
        File.WriteAllText(path + ".new", lines);
        File.Move(path + ".new", path, overwrite: true);
    }

    private async Task StartAsync()
    {
        _provider.Events.Subscribe(_events.Add);
        // The collection initializer adds ReaderName to the Parameters dictionary that
        // DeviceConfig already holds.
        await _provider.InitializeAsync(new DeviceConfig { Id = "PCSC-1", Type = "PCSC", Parameters = { ["ReaderName"] = Reader } });
        await _provider.StartAsync();
    }

    private DeviceEvent Next(string eventType)
    {
        Assert.True(_events.TryTake(out var e, TimeSpan.FromSeconds(5)), $"no {eventType} event");
        Assert.Equal(eventType, e.EventType);
        return e;
    }

    private void NextStatus(string status, string? code)
    {
        var e = Next("device.status.changed");
        Assert.Equal(status, e.Payload["status"]);
        Assert.Equal(code, e.Payload["statusReasonCode"]);
    }

    [Fact]
    public async Task Card_swapped_between_polls_gives_removal_then_the_new_uid()
    {
        SetState($"{Reader} = 11223344\n");
        await StartAsync();
        // A card already on the reader at start is reported right after the status turns active.
        NextStatus("active", null);
        Assert.Equal("11223344", Next("card.uid").Payload["uid"]);

        // The UID changes with no empty state in between; the provider must still report the
        // removal before the new UID.
        SetState($"{Reader} = 55667788\n");
        Next("card.removed");
        Assert.Equal("55667788", Next("card.uid").Payload["uid"]);
    }

    [Fact]
    public async Task Reader_state_follows_service_and_reader()
    {
        await StartAsync();
        NextStatus("inactive", "pcsc_service_unavailable");
        Assert.False(_provider.IsConnected);

        SetState("Other Reader 0\n");
        // Other readers present but not this one gives the not-found code, not the
        // service-unavailable one.
        NextStatus("inactive", "reader_not_found");
        SetState($"Other Reader 0\n{Reader} = 0102\n");
        NextStatus("active", null);
        Next("card.uid");
        // Pulled out with the card on it: the card goes with it.
        SetState("Other Reader 0\n");
        Next("card.removed");
        // The removal comes before the status change.
        NextStatus("inactive", "disconnected");
    }
}
