using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using tallatro.Models;
using tallatro.Services;
using tallatro_service.Services;
using Xunit;

namespace tallatro.Tests.Service;

public sealed class ServiceTests
{
    private static Dictionary<string, object?> Params(params (string Key, object? Value)[] items) =>
        items.ToDictionary(i => i.Key, i => i.Value);

    private static object Device(string id, string type, string uidFormat = "MsbFirst") => new
    {
        id, type, siteId = (string?)null, name = "Empfang",
        parameters = new Dictionary<string, string> { ["UidFormat"] = uidFormat },
    };

    [Fact]
    public async Task AddedDeviceAndSettingsAreServedAndSurviveARestart()
    {
        var client = new NamedPipesClient();
        await using (var service = await ServiceHost.StartAsync())
        {
            var added = await client.CallAsync<JsonElement>("addDevice", Params(("device", Device("", "FEIG_CDI"))));
            var id = added.GetProperty("id").GetString()!;
            Assert.StartsWith("FEIG_CDI-", id);
            await client.CallAsync<object>("setRfidSettings", Params(("uidDebounceSeconds", 1.5)));
            await client.CallAsync<object>("setDirectConnectSettings",
                Params(("enabled", false), ("host", "localhost"), ("port", 8300), ("clientName", "empfang"), ("password", "geheim")));
            // Without a password the stored one stays.
            await client.CallAsync<object>("setDirectConnectSettings",
                Params(("enabled", false), ("host", "localhost"), ("port", 8301), ("clientName", "empfang")));

            var devices = await client.CallAsync<JsonElement>("getDevices");
            var device = Assert.Single(devices.EnumerateArray());
            Assert.Equal(id, device.GetProperty("deviceId").GetString());
            Assert.Equal("inactive", device.GetProperty("status").GetString());
            Assert.Contains("FEIG_CDI", device.GetProperty("statusReason").GetString());
        }

        var raw = File.ReadAllBytes(ServicePaths.ConfigFile);
        Assert.NotEqual(0xEF, raw[0]);
        Assert.Contains("\"geheim\"", Encoding.UTF8.GetString(raw));

        await using (var service = await ServiceHost.StartAsync(clean: false))
        {
            var config = await client.CallAsync<JsonElement>("getConfig");
            Assert.Equal("Empfang", Assert.Single(config.GetProperty("devices").EnumerateArray()).GetProperty("name").GetString());
            Assert.Equal(1.5, config.GetProperty("rfid").GetProperty("uidDebounceSeconds").GetDouble());
            var dc = config.GetProperty("directConnect");
            Assert.Equal(8301, dc.GetProperty("port").GetInt32());
            Assert.True(dc.GetProperty("passwordSet").GetBoolean());
            Assert.False(dc.TryGetProperty("password", out _));
            Assert.False(config.GetProperty("m1member").TryGetProperty("clientSecret", out _));
        }
    }

    [Fact]
    public async Task CardFromAProviderBecomesOneQueuedRead()
    {
        var client = new NamedPipesClient();
        await using var service = await ServiceHost.StartAsync();
        await client.CallAsync<object>("addDevice", Params(("device", Device("R1", "TEST", "LsbFirst"))));
        var device = service.Services.GetRequiredService<ConfigStore>().Current.Devices.Single();
        var provider = new TestProvider();
        await service.Services.GetRequiredService<DeviceManager>().StartProviderAsync(device, provider);
        using var events = await service.ListenAsync();

        var at = DateTimeOffset.UtcNow;
        provider.Emit("card.uid", new() { ["uid"] = "04A1B2C3" }, at);
        // The same card again within the lock time counts once.
        provider.Emit("card.uid", new() { ["uid"] = "04A1B2C3" }, at.AddSeconds(1));

        var card = await events.WaitForAsync("card.uid");
        Assert.Equal("C3B2A104", card!.Value.GetProperty("payload").GetProperty("uid").GetString());
        Assert.Equal("R1", card.Value.GetProperty("deviceId").GetString());
        Assert.NotNull(await events.WaitForAsync("read.changed"));
        Assert.NotNull(await events.WaitForAsync("queue.changed"));

        var history = await client.CallAsync<ReadHistoryResponse>("getReadHistory", Params(("limit", 200), ("deviceId", "R1")));
        var read = Assert.Single(history!.Reads);
        Assert.Equal(("C3B2A104", "queued"), (read.Uid, read.Result));
        var stats = await client.CallAsync<Dictionary<string, object>>("getQueueStats");
        Assert.Equal(("1", "0"), (stats!["size"].ToString(), stats["failed"].ToString()));
        Assert.Equal("active", (await client.CallAsync<JsonElement>("getDevices"))[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task UnknownMethodsAndDevicesGetJsonRpcErrors()
    {
        var client = new NamedPipesClient();
        await using var service = await ServiceHost.StartAsync();
        var unknown = await Assert.ThrowsAsync<Exception>(() => client.CallAsync<object>("noSuchMethod"));
        Assert.StartsWith("JSON-RPC Error: -32601", unknown.Message);
        var missing = await Assert.ThrowsAsync<Exception>(() => client.CallAsync<object>("updateDevice",
            Params(("deviceId", "nope"), ("device", Device("nope", "PCSC")))));
        Assert.StartsWith("JSON-RPC Error: -32602", missing.Message);
    }

    [Fact]
    public async Task AClientThatSendsNothingDoesNotHoldUpOthers()
    {
        await using var service = await ServiceHost.StartAsync();
        using var silent = new System.IO.Pipes.NamedPipeClientStream(".", JsonRpcPipeServer.PipeName, System.IO.Pipes.PipeDirection.InOut);
        await silent.ConnectAsync(5000);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var status = await new NamedPipesClient().CallAsync<JsonElement>("getStatus", null, timeout.Token);
        Assert.True(status.GetProperty("running").GetBoolean());
    }

    [Theory]
    [InlineData("MsbFirst", "04A1B2C3")]
    [InlineData("WordSwap16", "B2C304A1")]
    [InlineData("WordSwap16AndLsbFirst", "A104C3B2")]
    [InlineData("LsbFirst", "C3B2A104")]
    public void UidFormatReordersBytes(string format, string expected)
    {
        Assert.Equal(expected, ReadProcessor.ApplyUidFormat("04:a1:b2:c3", format));
    }
}
