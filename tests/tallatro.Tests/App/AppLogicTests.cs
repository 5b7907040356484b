using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using tallatro.Core.Live;
using tallatro.Infrastructure.SingleInstance;
using tallatro.Models;
using tallatro.Services;
using Xunit;

namespace tallatro.Tests.App;

public class AppLogicTests
{
    [Fact]
    public async Task DeviceListLoader_reads_devices_over_the_pipe_as_the_app_does()
    {
        var pipe = PipePeer.UniqueName("tallatro-test-service");
        var server = PipePeer.ServeOnceAsync(pipe, new object[]
        {
            new { deviceId = "PCSC-1", deviceType = "PCSC", name = "Empfang", status = "active",
                  parameters = new { ReaderName = "ACS ACR122U", Blank = " ", Port = 10001 } },
            new { DeviceId = "FEIG-1", DeviceType = "FEIG_CDI", SiteId = "Halle" },
            new { name = "ohne Id" },
        });

        var devices = await DeviceListLoader.LoadAsync(new NamedPipesClient(pipe));
        var request = await server;

        Assert.Equal("getDevices", request.GetProperty("method").GetString());
        Assert.Equal(new[] { "PCSC-1", "FEIG-1" }, devices.Select(d => d.Id));
        var pcsc = devices[0];
        Assert.Equal(("PCSC", "Empfang", "active"), (pcsc.Type, pcsc.Name, pcsc.Status));
        // Blank values are dropped, numbers kept as their JSON text, keys case-insensitive.
        Assert.Equal(2, pcsc.Parameters.Count);
        Assert.Equal("ACS ACR122U", pcsc.Parameters["readername"]);
        Assert.Equal("10001", pcsc.Parameters["Port"]);
        var feig = devices[1];
        Assert.Equal(("FEIG_CDI", "Halle", "unknown"), (feig.Type, feig.SiteId, feig.Status));
    }

    [Fact]
    public async Task DeviceListLoader_returns_no_devices_for_a_result_that_is_no_list()
    {
        var pipe = PipePeer.UniqueName("tallatro-test-service");
        var server = PipePeer.ServeOnceAsync(pipe, new { devices = Array.Empty<object>() });
        Assert.Empty(await DeviceListLoader.LoadAsync(new NamedPipesClient(pipe)));
        await server;
    }

    [Fact]
    public void Second_start_hands_show_window_to_the_first_instance()
    {
        var profile = new AppProfile();
        var received = new ConcurrentQueue<string>();
        using (var first = new NamedPipeSingleInstance(profile))
        {
            Assert.True(first.IsFirstInstance);
            // Synchronous test: the mutex belongs to the thread that took it, as in Program.Main.
#pragma warning disable xUnit1031
            first.StartListeningAsync().Wait(TimeSpan.FromSeconds(10));
#pragma warning restore xUnit1031
            first.CommandReceived += (_, cmd) => received.Enqueue(cmd);

            using (var second = new NamedPipeSingleInstance(profile))
            {
                Assert.False(second.IsFirstInstance);
                Assert.True(second.TrySendCommand("show-window"));
            }
            // The listener goes on after a command: a third start is handed over as well.
            using (var third = new NamedPipeSingleInstance(profile))
                Assert.True(third.TrySendCommand("show-window"));
            PipePeer.WaitUntil(() => received.Count == 2, "two commands");
        }
        Assert.All(received, cmd => Assert.Equal("show-window", cmd));

        // Ending the first instance frees the mutex for the next start.
        using var next = new NamedPipeSingleInstance(profile);
        Assert.True(next.IsFirstInstance);
    }

    [Fact]
    public void Sending_to_no_running_instance_fails_within_the_timeout()
    {
        var single = new NamedPipeSingleInstance(PipePeer.UniqueName("tallatro-test-mutex"),
            PipePeer.UniqueName("tallatro-test-ipc"));
        using (single)
            Assert.False(single.TrySendCommand("show-window", timeoutMs: 200));
    }

    [Fact]
    public async Task WindowSettings_are_normalized_and_a_damaged_file_gives_defaults()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "tallatro", "window_settings.json");
        var backup = File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
        try
        {
            var service = new WindowSettingsService();
            await service.SaveAsync(new WindowSettings { Width = 300, Height = 0, X = 10, Y = 20, LastDiagnosticDeviceId = "PCSC-1" });
            var loaded = await service.LoadAsync();
            Assert.Equal((WindowSettings.MinWidth, WindowSettings.DefaultHeight, 10, 20, "PCSC-1"),
                (loaded.Width, loaded.Height, loaded.X, loaded.Y, loaded.LastDiagnosticDeviceId));

            await File.WriteAllTextAsync(path, "{ kaputt");
            var defaults = await service.LoadAsync();
            Assert.Equal((WindowSettings.DefaultWidth, WindowSettings.DefaultHeight, (string?)null),
                (defaults.Width, defaults.Height, defaults.LastDiagnosticDeviceId));
        }
        finally
        {
            if (backup is null) File.Delete(path); else await File.WriteAllTextAsync(path, backup);
        }
    }

    [Fact]
    public async Task Event_listener_filters_by_eventType_reports_a_lost_connection_and_the_reconnect()
    {
        var pipe = PipePeer.UniqueName("tallatro-test-events");
        var messages = new ConcurrentQueue<ServiceEventMessage>();
        var disconnects = 0;
        using var listener = new ServiceEventListener(
            type => type == "read.changed", messages.Enqueue, () => Interlocked.Increment(ref disconnects), pipe);
        listener.Start();

        var first = "{\"eventType\":\"read.changed\",\"deviceId\":\"PCSC-1\"}";
        await ServeEventsAsync(pipe, "{\"eventType\":\"card.uid\"}", "kein json", "[1]", first);
        PipePeer.WaitUntil(() => Volatile.Read(ref disconnects) == 1, "the lost connection");
        Assert.Equal(new[] { first }, messages.Select(m => m.RawJson));
        Assert.Equal("read.changed", messages.Single().EventType);

        var second = "{\"eventType\":\"read.changed\",\"deviceId\":\"PCSC-2\"}";
        await ServeEventsAsync(pipe, second);
        PipePeer.WaitUntil(() => messages.Count == 2, "the event after reconnecting");
        Assert.Equal(second, messages.Last().RawJson);
        // Reported again on reconnecting (pages refresh once the service is back) and on the second loss.
        PipePeer.WaitUntil(() => Volatile.Read(ref disconnects) == 3, "the reports of the reconnect and the second loss");
    }

    // One listener connection: write the lines, then close as a stopping service does.
    private static async Task ServeEventsAsync(string pipe, params string[] lines)
    {
        using var server = new NamedPipeServerStream(pipe, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var writer = new StreamWriter(server);
        foreach (var line in lines) await writer.WriteLineAsync(line);
        await writer.FlushAsync();
    }

    [Fact]
    public async Task Refresh_requests_during_a_run_share_one_follow_up_run()
    {
        var runs = 0;
        var running = 0;
        var maxParallel = 0;
        var gate = new TaskCompletionSource();
        var coordinator = new RefreshCoordinator(async () =>
        {
            maxParallel = Math.Max(maxParallel, Interlocked.Increment(ref running));
            var run = Interlocked.Increment(ref runs);
            if (run == 1) await gate.Task; else await Task.Yield();
            Interlocked.Decrement(ref running);
        });

        var first = coordinator.RequestAsync();
        var second = coordinator.RequestAsync();
        var third = coordinator.RequestAsync();
        Assert.Same(second, third);
        Assert.False(second.IsCompleted);

        gate.SetResult();
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((2, 1), (runs, maxParallel));

        // Idle again: the next request runs at once.
        await coordinator.RequestAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(3, runs);
    }

    [Fact]
    public async Task A_failed_refresh_reaches_its_caller_and_does_not_block_later_requests()
    {
        var fail = true;
        var coordinator = new RefreshCoordinator(() =>
            fail ? Task.FromException(new IOException("Dienst offline")) : Task.CompletedTask);
        await Assert.ThrowsAsync<IOException>(() => coordinator.RequestAsync());
        fail = false;
        await coordinator.RequestAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }
}
