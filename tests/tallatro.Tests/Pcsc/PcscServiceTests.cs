/*
 * Runs the service in process with the PC/SC state file and drives it through the app's pipe
 * client. Discovery fails while no state file exists and then lists the one reader. Two devices
 * are added, one present and one naming a reader that does not exist. A card on the present reader
 * then shows up as a pipe event and in the read history, and taking it off gives a removal event.
 */
using System.Text.Json;
using tallatro.Models;
using tallatro.Services;
using tallatro.Tests.Service;
using Xunit;

namespace tallatro.Tests.Pcsc;

/// <summary>
/// A PC/SC reader as the app sets it up, with the service running on the PC/SC stand-in.
/// </summary>
public sealed class PcscServiceTests : IDisposable
{
    private const string Reader = "ACS ACR122U PICC Interface 0";
    private readonly NamedPipesClient _client = new();

    public void Dispose() => PcscProviderTests.SetState(null);

    /// <summary>
    /// Wraps the device under the "device" key, as addDevice expects.
    /// </summary>
    private static Dictionary<string, object?> Device(string id, string readerName) => new()
    {
        ["device"] = new
        {
            id, type = "PCSC", siteId = (string?)null, name = "ACS ACR122U",
            parameters = new Dictionary<string, string> { ["UidFormat"] = "MsbFirst", ["ReaderName"] = readerName },
        },
    };

    /// <summary>
    /// Polls up to 51 times, 100 ms apart. On the last try it returns the device whatever its
    /// status, so the caller's assertion shows the actual status rather than a timeout.
    /// </summary>
    private async Task<JsonElement> WaitForDeviceAsync(string id, string status)
    {
        for (var i = 0; ; i++)
        {
            var device = (await _client.CallAsync<JsonElement>("getDevices")).EnumerateArray()
                .Single(d => d.GetProperty("deviceId").GetString() == id);
            if (device.GetProperty("status").GetString() == status || i == 50) return device;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Reader_found_added_and_its_card_read_through_the_app_client()
    {
        // No state file means the Smart Card service counts as not running.
        PcscProviderTests.SetState(null);
        await using var service = await ServiceHost.StartAsync();
        var stopped = await Assert.ThrowsAsync<Exception>(() => _client.CallAsync<JsonElement>("discoverPcscReaders"));
        Assert.StartsWith("Der Windows-Smartcard-Dienst läuft nicht.", stopped.Message);

        PcscProviderTests.SetState(Reader + "\n");
        var readers = await _client.CallAsync<JsonElement>("discoverPcscReaders");
        Assert.Equal(Reader, Assert.Single(readers.EnumerateArray()).GetString());

        // The listener is in place before the devices are added, so the card events cannot arrive
        // before it listens.
        using var events = await service.ListenAsync();
        await _client.CallAsync<object>("addDevice", Device("PCSC-ACS-ACR122U-PICC-Interface-0", Reader));
        // "Fehlt 0" is not in the state file, so this device stays inactive with reason code
        // reader_not_found.
        await _client.CallAsync<object>("addDevice", Device("PCSC-Fehlt", "Fehlt 0"));
        Assert.Equal("active", (await WaitForDeviceAsync("PCSC-ACS-ACR122U-PICC-Interface-0", "active")).GetProperty("status").GetString());
        var missing = await WaitForDeviceAsync("PCSC-Fehlt", "inactive");
        Assert.Equal("reader_not_found", missing.GetProperty("statusReasonCode").GetString());

        PcscProviderTests.SetState($"{Reader} = 04A1B2C3\n");
        var card = await events.WaitForAsync("card.uid");
        Assert.Equal("04A1B2C3", card!.Value.GetProperty("payload").GetProperty("uid").GetString());
        Assert.Equal("PCSC-ACS-ACR122U-PICC-Interface-0", card.Value.GetProperty("deviceId").GetString());
        var history = await _client.CallAsync<ReadHistoryResponse>("getReadHistory",
            new() { ["limit"] = 200, ["deviceId"] = "PCSC-ACS-ACR122U-PICC-Interface-0" });
        // Filtered by device id, the history holds just this one read.
        Assert.Equal("04A1B2C3", Assert.Single(history!.Reads).Uid);

        PcscProviderTests.SetState(Reader + "\n");
        Assert.NotNull(await events.WaitForAsync("card.removed"));
    }
}
