/*
 * Runs the whole service in process through ServiceHost and drives it over the named-pipe JSON-RPC
 * client with the same calls the app sends. A simulator supplies one network reader and one USB
 * reader at scan index 0. The test checks the connection test against a live and a closed port,
 * USB discovery, adding the network reader, a card read reaching the read history, and a door
 * command whose output overrides the configured relay.
 */
using System.Text.Json;
using FeigReaderSim;
using tallatro.Models;
using tallatro.Services;
using tallatro.Tests.Service;
using Xunit;

namespace tallatro.Tests.Feig;

/// <summary>A FEIG reader as the app sets it up and tests it, through the running service.</summary>
public sealed class FeigServiceTests
{
    [Fact]
    public async Task AppTestsScansAddsAndSwitchesAFeigReader()
    {
        // Set before the simulator and the service are created, so both see the same free port for
        // the simulated USB bus.
        Environment.SetEnvironmentVariable("FEIG_USB_BUS", $"127.0.0.1:{FeigCdiProviderTests.FreePort()}");
        using var simulator = new ReaderSimulator();
        var reader = simulator.AddNetworkReader("127.0.0.1", 0, "CPR50_XX");
        var port = reader.Name.Split(':')[1];
        simulator.AddUsbReader(0);
        var client = new NamedPipesClient();
        await using var service = await ServiceHost.StartAsync();

        // The connection test as AddDevicePage sends it: port as text.
        var ok = await client.CallAsync<JsonElement>("testFeigConnection", Params(("connectionType", "Network"), ("ipAddress", "127.0.0.1"), ("port", port), ("readerType", "CPR50_XX")));
        Assert.True(ok.GetProperty("success").GetBoolean());
        // A port that was just released has no listener, so the connection test must fail.
        var closed = await client.CallAsync<JsonElement>("testFeigConnection", Params(("connectionType", "Network"), ("ipAddress", "127.0.0.1"), ("port", $"{FeigCdiProviderTests.FreePort()}"), ("readerType", "CPR50_XX")));
        Assert.False(closed.GetProperty("success").GetBoolean());
        Assert.Contains("Kein FEIG-Leser", closed.GetProperty("message").GetString());

        var usb = await client.CallAsync<JsonElement>("discoverFeigUsbReaders");
        // The reader at scan index 0 is the only USB reader, and its index comes back as a string.
        Assert.Equal("0", Assert.Single(usb.EnumerateArray()).GetProperty("scanIndex").GetString());

        // An empty id lets the service assign one; parameter values are all strings, matching what
        // the app sends.
        var device = new
        {
            id = "", type = "FEIG_CDI", siteId = (string?)null, name = "FEIG 127.0.0.1",
            parameters = new Dictionary<string, string>
            {
                ["FeigSwitchOutput"] = "Relay1", ["ConnectionType"] = "Network", ["IpAddress"] = "127.0.0.1",
                ["Port"] = port, ["FeigReaderType"] = "CPR50_XX", ["UidFormat"] = "MsbFirst",
            },
        };
        var id = (await client.CallAsync<JsonElement>("addDevice", Params(("device", device)))).GetProperty("id").GetString()!;
        // getDevices is indexed at 0 because this is the only configured device.
        await PollAsync(async () => (await client.CallAsync<JsonElement>("getDevices"))[0].GetProperty("status").GetString() == "active");

        reader.Present("E004015012345678");
        await PollAsync(async () => (await client.CallAsync<ReadHistoryResponse>("getReadHistory", Params(("deviceId", id))))!
            .Reads.Any(r => r.Uid == "E004015012345678"));

        // The "output" argument "2" overrides the configured Relay1, so the reader records output
        // 2 with the given duration.
        var relay2 = await client.CallAsync<JsonElement>("executeDeviceCommand", Params(("deviceId", id), ("commandType", "openDoor"), ("durationMs", 1500), ("output", "2")));
        Assert.True(relay2.GetProperty("success").GetBoolean());
        Assert.Contains("OUTPUT 2 1500", reader.Actions);
    }

    private static Dictionary<string, object?> Params(params (string Key, object? Value)[] items) =>
        items.ToDictionary(i => i.Key, i => i.Value);

    /// <summary>
    /// Checks the condition every 100 ms and throws after 10 s without success.
    /// </summary>
    private static async Task PollAsync(Func<Task<bool>> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            if (await condition())
                return;
        }
        throw new TimeoutException("condition not met in 10 s");
    }
}
