/*
 * Starts the provider through IDeviceProvider against readers from ReaderSimulator: a network
 * reader on a loopback port, or USB readers picked by scan index. Every test goes through
 * StartAsync, which subscribes to the provider's events before InitializeAsync and StartAsync so
 * no start-up status event is missed. All events land in one shared queue that WaitForAsync scans,
 * and the tests then check event types, payloads and the actions each simulated reader records.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using FeigReaderSim;
using tallatro_service.Interfaces;
using tallatro_service.Models;
using tallatro_service.Providers;
using Xunit;

namespace tallatro.Tests.Feig;

/// <summary>The FEIG_CDI provider as the service drives it, against simulated readers.</summary>
public sealed class FeigCdiProviderTests : IDisposable
{
    private readonly ReaderSimulator _simulator = new();
    /// <summary>
    /// The provider's event callback writes here and WaitForAsync reads, possibly on different
    /// threads, hence a concurrent queue; events are never removed, so later waits still see
    /// earlier events.
    /// </summary>
    private readonly ConcurrentQueue<DeviceEvent> _events = new();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test sets the process-wide variable
    /// again before any provider starts.
    /// </summary>
    public FeigCdiProviderTests()
    {
        // The simulated USB gets a free port of its own, so a tester's simulator is not disturbed.
        Environment.SetEnvironmentVariable("FEIG_USB_BUS", $"127.0.0.1:{FreePort()}");
    }

    public void Dispose() => _simulator.Dispose();

    [Fact]
    public async Task NetworkReader_ReportsEachArrivalOnceAndItsDeparture()
    {
        // Port 0 leaves the port choice to the simulator; the chosen port is read back from the
        // text after the colon in the reader's Name.
        var reader = _simulator.AddNetworkReader("127.0.0.1", 0);
        using var provider = await StartAsync(new() { ["ConnectionType"] = "Network", ["IpAddress"] = "127.0.0.1", ["Port"] = reader.Name.Split(':')[1] });
        // Waiting for "active" ensures the provider is polling before the card is presented.
        await WaitForAsync(e => e.EventType == "device.status.changed" && (string)e.Payload["status"] == "active");

        reader.Present("04A1B2C3D4E5F6");
        await WaitForAsync(e => e.EventType == "card.uid" && (string)e.Payload["uid"] == "04A1B2C3D4E5F6");
        await Task.Delay(500); // several polls with the transponder still in the field
        reader.RemoveAll();
        await WaitForAsync(e => e.EventType == "card.removed");

        // Several polls saw the same transponder, yet exactly one card.uid is expected, so
        // repeated sightings must not raise new arrivals.
        Assert.Single(_events, e => e.EventType == "card.uid");
        // The DeviceId is the Id that StartAsync puts into DeviceConfig.
        Assert.Equal("feig-1", _events.First(e => e.EventType == "card.uid").DeviceId);
    }

    [Fact]
    public async Task UsbReader_SwitchesConfiguredOrNamedRelayAndSignals()
    {
        var reader = _simulator.AddUsbReader(3);
        // The configured switch output is what openDoor uses when no output is given.
        using var provider = await StartAsync(new() { ["ConnectionType"] = "Usb", ["FeigUsbScanIndex"] = "3", ["FeigSwitchOutput"] = "Relay2" });
        await WaitForAsync(e => e.EventType == "device.status.changed" && (string)e.Payload["status"] == "active");

        Assert.True(await provider.ExecuteDeviceCommandAsync("openDoor", 1500));
        Assert.True(await ((FeigCdiProvider)provider).SwitchOutputAsync("1", 1500));
        Assert.False(await ((FeigCdiProvider)provider).SwitchOutputAsync("3", 1500));
        Assert.True(await provider.ControlLedBuzzerAsync(true, true, 1000, ledColor: "Red"));

        // Trace: openDoor uses configured Relay2, giving "OUTPUT 2 1500"; output "1" gives "OUTPUT
        // 1 1500"; output "3" returns false and records nothing; LED plus buzzer for 1000 ms gives
        // the LED entry, then the beep. The exact list proves the refused output left no action.
        Assert.Equal(new[] { "OUTPUT 2 1500", "OUTPUT 1 1500", "LED Red 1000", "BEEP 1000" }, reader.Actions);
    }

    [Fact]
    public async Task ReaderGoneBeforeAndAfterConnecting_ReportsNotFoundThenDisconnected()
    {
        var reader = _simulator.AddUsbReader(0);
        // Only scan index 0 exists, so asking for index 1 must end in the not-found status.
        using var absent = await StartAsync(new() { ["ConnectionType"] = "Usb", ["FeigUsbScanIndex"] = "1" });
        var notFound = await WaitForAsync(e => e.EventType == "device.status.changed");
        Assert.Equal("reader_not_found", notFound.Payload["statusReasonCode"]);
        Assert.False(absent.IsConnected);

        using var provider = await StartAsync(new() { ["ConnectionType"] = "Usb", ["FeigUsbScanIndex"] = "0" });
        await WaitForAsync(e => e.EventType == "device.status.changed" && (string)e.Payload["status"] == "active");
        _simulator.Unplug(reader.Name);
        // The reason code is matched too, because the earlier "reader_not_found" event from the
        // first provider is also inactive and still sits in the queue.
        var lost = await WaitForAsync(e => e.EventType == "device.status.changed" && (string)e.Payload["status"] == "inactive" && e.Payload["statusReasonCode"] as string == "disconnected");
        Assert.Contains("unterbrochen", (string)lost.Payload["statusReason"]);
        // Once the reader is gone, commands return false.
        Assert.False(await provider.ExecuteDeviceCommandAsync("openDoor"));
    }

    [Fact]
    public async Task ConnectionTest_ChecksAddressAndReaderType()
    {
        var reader = _simulator.AddNetworkReader("127.0.0.1", 0, "CPR50_XX");
        var port = reader.Name.Split(':')[1];

        // TestConnectionAsync is static, so it needs no initialised provider; the requested reader
        // type must match what the reader reports.
        Assert.True((await FeigCdiProvider.TestConnectionAsync("Network", "127.0.0.1", port, "CPR50_XX")).Success);
        var wrongType = await FeigCdiProvider.TestConnectionAsync("Network", "127.0.0.1", port, "LRU3000");
        Assert.False(wrongType.Success);
        // On a type mismatch the message names the type the reader actually reported.
        Assert.Contains("CPR50_XX", wrongType.Message);
        // A non-numeric port fails without throwing.
        Assert.False((await FeigCdiProvider.TestConnectionAsync("Network", "127.0.0.1", "abc", "CPR50_XX")).Success);
    }

    private async Task<IDeviceProvider> StartAsync(Dictionary<string, string> parameters)
    {
        IDeviceProvider provider = new FeigCdiProvider();
        provider.Events.Subscribe(_events.Enqueue);
        await provider.InitializeAsync(new DeviceConfig { Id = "feig-1", Type = "FEIG_CDI", Parameters = parameters });
        await provider.StartAsync();
        return provider;
    }

    private async Task<DeviceEvent> WaitForAsync(Func<DeviceEvent, bool> match)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            // FirstOrDefault scans every event received so far, so each predicate must be narrow
            // enough not to match an event from an earlier step.
            var found = _events.FirstOrDefault(match);
            if (found != null)
                return found;
        }
        // After 10 s of checks every 50 ms with no match, the test fails with this exception.
        throw new TimeoutException("no matching device event");
    }

    /// <summary>
    /// Binding to port 0 lets the OS assign an unused port, which is read and then released;
    /// internal so FeigServiceTests can use it too.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
