/*
 * Couples the service with a local test server built by M1MemberStandIn.StandIn.Build on a free
 * loopback port and checks how card reads are transferred. InitializeAsync starts the server,
 * deletes the queue and history databases, writes a config holding the server's baseUrl and one
 * TEST device, starts the service without cleaning, and attaches a TestProvider to that device so
 * tests can emit reads directly. Results come back through getReadHistory and getQueueStats. Tests
 * stop and restart the server mid-run to cause an outage or, without its store file, lost
 * credentials.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using tallatro.Models;
using tallatro.Services;
using tallatro.Tests.Service;
using tallatro_service.Services;
using Xunit;

namespace tallatro.Tests.M1Member;

/// <summary>
/// The service coupled with the m1member stand-in on the loopback address, driven through the
/// app's pipe client.
/// </summary>
public sealed class M1MemberTests : IAsyncLifetime
{
    /// <summary>
    /// Fixed for the instance so a restarted server listens at the same baseUrl that the service
    /// read from config.
    /// </summary>
    private readonly int _port = FreePort();
    /// <summary>
    /// A unique temp file per instance, where the server keeps registered clients; DisposeAsync
    /// deletes it.
    /// </summary>
    private readonly string _store = Path.Combine(Path.GetTempPath(), $"m1member-{Guid.NewGuid():N}.json");
    private readonly NamedPipesClient _client = new();
    private WebApplication? _m1;
    private ServiceHost? _service;
    private readonly TestProvider _provider = new();

    /// <summary>
    /// The server accepts registration code KOPPLUNG1 and, as the tests show, grants the listed
    /// UIDs; without keepClients the store argument is dropped and the restarted server knows no
    /// clients.
    /// </summary>
    private string[] StandInArgs(bool keepClients = true) =>
        ["--port", _port.ToString(), "--codes", "KOPPLUNG1", "--uids", "04A1B2C3,11223344", .. keepClients ? new[] { "--store", _store } : []];

    public async Task InitializeAsync()
    {
        await StartStandInAsync(StandInArgs());
        SqliteConnection.ClearAllPools();
        Directory.CreateDirectory(ServicePaths.BaseDir);
        // Only the databases are deleted here; the config file is overwritten just below.
        foreach (var path in new[] { ServicePaths.QueueDbPath, ServicePaths.HistoryDbPath }) File.Delete(path);
        // The service reads baseUrl at start; short retry delays keep an outage's failed tries brief.
        File.WriteAllText(ServicePaths.ConfigFile, JsonSerializer.Serialize(new
        {
            m1member = new { baseUrl = $"http://127.0.0.1:{_port}/", retryMaxAttempts = 2, retryDelayMs = 50 },
            devices = new[] { new { id = "R1", type = "TEST", name = "Empfang", parameters = new Dictionary<string, string>() } },
        }));
        // clean: false, since a clean start would delete the config just written.
        _service = await ServiceHost.StartAsync(clean: false);
        var device = _service.Services.GetRequiredService<ConfigStore>().Current.Devices.Single();
        await _service.Services.GetRequiredService<DeviceManager>().StartProviderAsync(device, _provider);
    }

    public async Task DisposeAsync()
    {
        // The service stops before the server, so it does not keep calling a server that is
        // already gone.
        if (_service != null) await _service.DisposeAsync();
        await StopStandInAsync();
        File.Delete(_store);
    }

    [Fact]
    public async Task CouplingTransfersReadsWaitsOutAnOutageAndUncouples()
    {
        // A wrong registration code surfaces as an exception from the pipe client.
        var rejected = await Assert.ThrowsAsync<Exception>(() => Call("registerM1Member", ("registrationCode", "FALSCH1")));
        Assert.Contains("Registrierungscode", rejected.Message);

        await Call("registerM1Member", ("registrationCode", "KOPPLUNG1"));
        var m1 = (await _client.CallAsync<JsonElement>("getConfig")).GetProperty("m1member");
        Assert.False(string.IsNullOrWhiteSpace(m1.GetProperty("clientId").GetString()));
        Assert.True(m1.GetProperty("clientSecretSet").GetBoolean());
        // After coupling, the config reports a client id, a stored secret and an online
        // connection.
        Assert.True(m1.GetProperty("connectionOnline").GetBoolean());

        _provider.Emit("card.uid", new() { ["uid"] = "04A1B2C3" }, DateTimeOffset.UtcNow);
        _provider.Emit("card.uid", new() { ["uid"] = "DEADBEEF" }, DateTimeOffset.UtcNow);
        Assert.Equal("accepted", await ResultOfAsync("04A1B2C3"));
        Assert.Equal("denied", await ResultOfAsync("DEADBEEF"));
        // Only the granted UID triggers a door command, of 1500 ms; the denied one leaves none.
        Assert.Equal(["openDoor:1500"], _provider.Commands);

        await StopStandInAsync();
        _provider.Emit("card.uid", new() { ["uid"] = "11223344" }, DateTimeOffset.UtcNow);
        // Once tried and failed, the read waits out the queue's backoff and is not handed out.
        var queue = _service!.Services.GetRequiredService<OfflineQueue>();
        // Done once the read shows "queued" and a dequeue of up to 10 items returns none, because
        // the failed item is still in backoff.
        await WaitForAsync(async () => (await ReadAsync("11223344"))?.Result == "queued" && (await queue.DequeueAsync(10)).Count == 0,
            TimeSpan.FromSeconds(5));
        // One item waiting, none counted as failed.
        Assert.Equal(("1", "0"), await QueueStatsAsync());

        // Same arguments with the store, so the server again knows the workstation's credentials.
        await StartStandInAsync(StandInArgs());
        // A failed try waits 30 s before the next one (OfflineQueue's backoff).
        Assert.Equal("accepted", await ResultOfAsync("11223344", TimeSpan.FromSeconds(60)));
        // The queue is empty once the retry delivered the read.
        Assert.Equal(("0", "0"), await QueueStatsAsync());

        await Call("disconnectM1Member");
        m1 = (await _client.CallAsync<JsonElement>("getConfig")).GetProperty("m1member");
        Assert.False(m1.GetProperty("clientSecretSet").GetBoolean());
        // Uncoupling clears both the secret flag and the online flag.
        Assert.False(m1.GetProperty("connectionOnline").GetBoolean());
    }

    [Fact]
    public async Task RefusedCredentialsGiveUpTheReadAndStopTransfers()
    {
        await Call("registerM1Member", ("registrationCode", "KOPPLUNG1"));
        // Restarted without its store, the stand-in no longer knows the workstation's credentials.
        await StopStandInAsync();
        await StartStandInAsync(StandInArgs(keepClients: false));

        _provider.Emit("card.uid", new() { ["uid"] = "04A1B2C3" }, DateTimeOffset.UtcNow);
        // The server refuses the unknown credentials, and the read ends with result "error" rather
        // than staying queued.
        Assert.Equal("error", await ResultOfAsync("04A1B2C3"));
        _provider.Emit("card.uid", new() { ["uid"] = "11223344" }, DateTimeOffset.UtcNow);
        // A settings save that leaves the credentials alone must not lift the stop.
        await Call("setRfidSettings", ("uidDebounceSeconds", 2));
        await Task.Delay(2000);
        Assert.Equal("queued", (await ReadAsync("11223344"))?.Result);
        // One read waiting (the later one) and one counted as failed (the refused one).
        Assert.Equal(("1", "1"), await QueueStatsAsync());
    }

    /// <summary>
    /// JSON-RPC errors come back as exceptions from the client, which the tests assert with
    /// ThrowsAsync.
    /// </summary>
    private Task<object?> Call(string method, params (string Key, object? Value)[] items) =>
        _client.CallAsync<object>(method, items.ToDictionary(i => i.Key, i => i.Value));

    /// <summary>
    /// A limit of 200 keeps every read made in these tests within the returned history.
    /// </summary>
    private async Task<ReadHistoryItem?> ReadAsync(string uid) =>
        (await _client.CallAsync<ReadHistoryResponse>("getReadHistory", new Dictionary<string, object?> { ["limit"] = 200 }))!
            .Reads.FirstOrDefault(r => r.Uid == uid);

    private async Task<string?> ResultOfAsync(string uid, TimeSpan? timeout = null)
    {
        string? result = null;
        // Null and "queued" count as still pending. WaitForAsync does not throw on timeout, so a
        // pending value can be returned and the caller's assertion then fails on it.
        await WaitForAsync(async () => (result = (await ReadAsync(uid))?.Result) is not (null or "queued"), timeout ?? TimeSpan.FromSeconds(10));
        return result;
    }

    private async Task<(string?, string?)> QueueStatsAsync()
    {
        var stats = await _client.CallAsync<Dictionary<string, object>>("getQueueStats");
        return (stats!["size"].ToString(), stats["failed"].ToString());
    }

    /// <summary>
    /// Evaluates the condition at least once, then every 200 ms until it holds or the time is up,
    /// and returns quietly either way.
    /// </summary>
    private static async Task WaitForAsync(Func<Task<bool>> condition, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (!await condition() && DateTime.UtcNow < until) await Task.Delay(200);
    }

    private async Task StartStandInAsync(string[] args)
    {
        _m1 = M1MemberStandIn.StandIn.Build(args);
        await _m1.StartAsync();
    }

    private async Task StopStandInAsync()
    {
        // Safe to call when the server is already stopped, as DisposeAsync does after tests that
        // stop it.
        if (_m1 == null) return;
        await _m1.StopAsync();
        await _m1.DisposeAsync();
        _m1 = null;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
