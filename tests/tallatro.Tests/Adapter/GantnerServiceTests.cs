/*
 * End-to-end test of the service and the adapter together. Devices are added through the service's
 * pipe client, and the adapter, loaded in this process, starts terminals for the ones it handles.
 * The test then follows a card read from the adapter into the service's event stream and read
 * history. It also sends LED and door commands through the service and finds them in the adapter's
 * output.
 */
using System.Text.Json;
using tallatro.Models;
using tallatro.Services;
using tallatro.Tests.Service;
using Xunit;

namespace tallatro.Tests.Adapter;

public sealed class GantnerServiceTests
{
    /// <summary>
    /// Builds the named-parameter dictionary that CallAsync sends; a duplicate key would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, object?> Params(params (string Key, object? Value)[] items) =>
        items.ToDictionary(i => i.Key, i => i.Value);

    // The parameters the app's AddDevicePage writes for a Gantner device.
    private static Dictionary<string, object?> Device(string id, string name, string gantnerType, string remoteLocation, string port, string serialNumber = "") =>
        Params(("device", new
        {
            id, type = "GANTNER_DIRECT_CONNECT", name, siteId = (string?)null,
            parameters = new Dictionary<string, string>
            {
                ["GantnerDeviceType"] = gantnerType, ["RemoteLocation"] = remoteLocation, ["IpAddress"] = remoteLocation,
                ["TcpPort"] = port, ["Port"] = port, ["SerialNumber"] = serialNumber, ["UidFormat"] = "MsbFirst",
            },
        }));

    /// <summary>
    /// Single throws if the id is missing or listed twice, so a lost or doubled device fails the
    /// test here.
    /// </summary>
    private static string? Status(JsonElement devices, string id) =>
        devices.EnumerateArray().Single(d => d.GetProperty("deviceId").GetString() == id).GetProperty("status").GetString();

    [Fact]
    public async Task Gantner_devices_added_in_the_app_run_in_the_adapter_report_cards_and_take_commands()
    {
        var client = new NamedPipesClient();
        await using var service = await ServiceHost.StartAsync();
        var output = new StringWriter();
        using var engine = AdapterHost.Load(output);

        await client.CallAsync<JsonElement>("addDevice", Device("eingang", "Eingang", "GATAccess", "127.0.0.1", "9100"));
        // The writer has an empty address and port 0, so it can only be matched by its serial
        // number SN1.
        await client.CallAsync<JsonElement>("addDevice", Device("theke", "Theke", "GATWriter6000F", "", "0", "SN1"));
        // This device type gets no terminal from the adapter and is expected to stay inactive and
        // refuse commands.
        await client.CallAsync<JsonElement>("addDevice", Device("tuer", "Tür", "GATDC7200", "tuer-2", "0"));

        // Only two terminals are expected because the third device gets none; ten seconds leaves
        // room for the adapter's reload.
        await AdapterHost.WaitForAsync(() => Task.FromResult(engine.Terminals.Count(t => t.IsConnected) == 2), 10000);
        JsonElement devices = default;
        // Polls getDevices until both running devices report active, and keeps the last answer for
        // the check on tuer.
        await AdapterHost.WaitForAsync(async () =>
        {
            devices = await client.CallAsync<JsonElement>("getDevices");
            return Status(devices, "eingang") == "active" && Status(devices, "theke") == "active";
        }, 10000);
        Assert.Equal("inactive", Status(devices, "tuer"));

        // Listening starts before the card is placed, so the card.uid event cannot pass unseen.
        using var events = await service.ListenAsync();
        engine.Execute("card 127.0.0.1 04A1B2C3");
        var card = (await events.WaitForAsync("card.uid"))!.Value;
        Assert.Equal("eingang", card.GetProperty("deviceId").GetString());
        var payload = card.GetProperty("payload");
        Assert.Equal(("04A1B2C3", "GATAccess", "127.0.0.1"), (payload.GetProperty("uid").GetString(),
            payload.GetProperty("directConnectDeviceType").GetString(), payload.GetProperty("remoteLocation").GetString()));
        // The history filtered to eingang must hold exactly this one read, with its UID.
        var history = await client.CallAsync<ReadHistoryResponse>("getReadHistory", Params(("limit", 200), ("deviceId", "eingang")));
        Assert.Equal("04A1B2C3", Assert.Single(history!.Reads).Uid);

        var led = await client.CallAsync<JsonElement>("controlLedBuzzer",
            Params(("deviceId", "theke"), ("ledOn", true), ("buzzerOn", false), ("ledColor", "Green"), ("durationMs", 1000)));
        Assert.True(led.GetProperty("success").GetBoolean());
        // The output line carries the serial number, which shows the command reached the terminal
        // chosen through deviceId theke.
        Assert.Contains("SN SN1]: green LED on for 1000 ms", output.ToString());
        var door = await client.CallAsync<JsonElement>("executeDeviceCommand",
            Params(("deviceId", "eingang"), ("commandType", "openDoor"), ("durationMs", 1500)));
        Assert.True(door.GetProperty("success").GetBoolean());
        Assert.Contains("127.0.0.1:9100]: door released", output.ToString());

        var unmanaged = await client.CallAsync<JsonElement>("executeDeviceCommand",
            Params(("deviceId", "tuer"), ("commandType", "openDoor"), ("durationMs", 1500)));
        // The unsupported device answers with success false and a non-blank error instead of
        // throwing.
        Assert.False(unmanaged.GetProperty("success").GetBoolean());
        Assert.False(string.IsNullOrWhiteSpace(unmanaged.GetProperty("error").GetString()));
    }
}
