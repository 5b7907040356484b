/*
 * Tests app-side logic that needs no window. They cover the device list read from the service, the
 * single-instance handover, the window settings round trip, the event listener's filtering and
 * connection reports, refresh coalescing, and the bindings in page XAML. Pipe tests use either the
 * ServiceHost or a unique pipe name. WaitUntil blocks the test thread while polling, unlike the
 * awaited WaitForAsync in AdapterHost.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using tallatro.Core.Live;
using tallatro.Infrastructure.SingleInstance;
using tallatro.Models;
using tallatro.Services;
using tallatro.Tests.Service;
using Xunit;

namespace tallatro.Tests.App;

public class AppLogicTests
{
    [Fact]
    public async Task DeviceListLoader_lists_the_devices_the_service_has()
    {
        var client = new NamedPipesClient();
        await using var service = await ServiceHost.StartAsync();
        // The Blank parameter holds only a space, to check that whitespace-only values are dropped
        // on loading.
        await client.CallAsync<object>("addDevice", new Dictionary<string, object?>
        {
            ["device"] = new
            {
                id = "FEIG-1", type = "FEIG_CDI", siteId = "Halle", name = "Empfang",
                parameters = new Dictionary<string, string> { ["IpAddress"] = "127.0.0.1", ["Blank"] = " " },
            },
        });

        var device = Assert.Single(await DeviceListLoader.LoadAsync(client));
        Assert.Equal(("FEIG-1", "FEIG_CDI", "Halle", "Empfang", "inactive"),
            (device.Id, device.Type, device.SiteId, device.Name, device.Status));
        // Keys case-insensitive, blank values dropped.
        Assert.Equal("127.0.0.1", device.Parameters["ipaddress"]);
        Assert.False(device.Parameters.ContainsKey("Blank"));
    }

    [Fact]
    public void Second_start_hands_show_window_to_the_first_instance()
    {
        // Every guard here uses the same profile, so they contend for the same mutex name and pipe
        // name.
        var profile = new AppProfile();
        var received = new ConcurrentQueue<string>();
        using (var first = new NamedPipeSingleInstance(profile))
        {
            Assert.True(first.IsFirstInstance);
            // Synchronous test: the mutex belongs to the thread that took it, as in Program.Main.
#pragma warning disable xUnit1031
            first.StartListeningAsync().Wait(TimeSpan.FromSeconds(10));
#pragma warning restore xUnit1031
            // The handler is attached after listening started, which works because commands only
            // arrive once a later instance sends below.
            first.CommandReceived += (_, cmd) => received.Enqueue(cmd);

            using (var second = new NamedPipeSingleInstance(profile))
            {
                Assert.False(second.IsFirstInstance);
                // TrySendCommand returns true as soon as the line is written, before the first
                // instance has handled it, hence the wait further down.
                Assert.True(second.TrySendCommand("show-window"));
            }
            // The listener goes on after a command: a third start is handed over as well.
            using (var third = new NamedPipeSingleInstance(profile))
                Assert.True(third.TrySendCommand("show-window"));
            // Both commands are awaited because CommandReceived is raised on a pool thread after
            // the senders have already returned.
            WaitUntil(() => received.Count == 2, "two commands");
        }
        Assert.All(received, cmd => Assert.Equal("show-window", cmd));

        // Ending the first instance frees the mutex for the next start.
        using var next = new NamedPipeSingleInstance(profile);
        // Disposing first released its mutex on the owning test thread, so this guard creates the
        // mutex anew; second and third released nothing because they never owned it.
        Assert.True(next.IsFirstInstance);
    }

    [Fact]
    public async Task WindowSettings_come_back_as_saved_and_a_damaged_file_gives_defaults()
    {
        // LocalApplicationData follows XDG_DATA_HOME off Windows, so the user's own file stays untouched.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The previous value is kept so that finally can restore it, even when it was unset and is
        // null.
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            var service = new WindowSettingsService();
            // Width 1000 and Height 700 are above the minimums of 800 and 600, so normalizing
            // would leave them unchanged.
            await service.SaveAsync(new WindowSettings { Width = 1000, Height = 700, X = 10, Y = 20, LastDiagnosticDeviceId = "PCSC-1" });
            var loaded = await service.LoadAsync();
            Assert.Equal((1000, 700, 10, 20, "PCSC-1"),
                (loaded.Width, loaded.Height, loaded.X, loaded.Y, loaded.LastDiagnosticDeviceId));

            // The file lies in a tallatro folder below the redirected data folder, and its new
            // content is not valid JSON.
            await File.WriteAllTextAsync(Path.Combine(dir, "tallatro", "window_settings.json"), "{ kaputt");
            var defaults = await service.LoadAsync();
            // The damaged file gives a fresh WindowSettings: 1200 by 800 and no remembered device;
            // X and Y are not checked.
            Assert.Equal((WindowSettings.DefaultWidth, WindowSettings.DefaultHeight, (string?)null),
                (defaults.Width, defaults.Height, defaults.LastDiagnosticDeviceId));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task Event_listener_filters_by_eventType_reports_the_late_first_connection_a_loss_and_the_reconnect()
    {
        // A unique pipe name keeps parallel test runs and any running service from answering this
        // listener.
        var pipe = UniqueName("tallatro-test-events");
        var messages = new ConcurrentQueue<ServiceEventMessage>();
        var disconnects = 0;
        // The filter passes only read.changed; the third callback is the counter that the comments
        // below call connection reports.
        using var listener = new ServiceEventListener(
            type => type == "read.changed", messages.Enqueue, () => Interlocked.Increment(ref disconnects), pipe);
        listener.Start();
        // The service comes up after the listener's first attempt (1 s) failed.
        await Task.Delay(1500);

        var first = "{\"eventType\":\"read.changed\",\"deviceId\":\"PCSC-1\"}";
        // Only the last line passes: card.uid is filtered out, and the non-JSON line and the array
        // are skipped without ending the connection.
        await ServeEventsAsync(pipe, "{\"eventType\":\"card.uid\"}", "kein json", "[1]", first);
        // Reported on the late first connection (the page refreshes) and on its loss.
        WaitUntil(() => Volatile.Read(ref disconnects) == 2, "the first connection and its loss");
        Assert.Equal(new[] { first }, messages.Select(m => m.RawJson));

        var second = "{\"eventType\":\"read.changed\",\"deviceId\":\"PCSC-2\"}";
        // Serves a second connection on the same name, which the listener reaches by reconnecting
        // on its own.
        await ServeEventsAsync(pipe, second);
        WaitUntil(() => messages.Count == 2, "the event after reconnecting");
        Assert.Equal(second, messages.Last().RawJson);
        // Reported again on reconnecting (pages refresh once the service is back) and on the second loss.
        WaitUntil(() => Volatile.Read(ref disconnects) == 4, "the reports of the reconnect and the second loss");
    }

    // One listener connection: write the lines, then close as a stopping service does.
    private static async Task ServeEventsAsync(string pipe, params string[] lines)
    {
        // A single instance lets only this listener connect; disposing the server on return closes
        // the connection, which the listener sees as a loss.
        using var server = new NamedPipeServerStream(pipe, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // WaitAsync caps the wait at ten seconds, so a listener that never connects fails the test
        // instead of hanging it.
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
        // The run records its peak concurrency, and run 1 blocks on gate so the later requests
        // arrive while it is still running.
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
        // Requests made during a run share one pending follow-up task, so second and third are the
        // same object.
        Assert.Same(second, third);
        Assert.False(second.IsCompleted);

        gate.SetResult();
        await Task.WhenAll(first, second).WaitAsync(TimeSpan.FromSeconds(10));
        // Trace: run 1 serves the first request and run 2 is shared by the other two, giving 2
        // runs; maxParallel 1 shows the follow-up waited for run 1.
        Assert.Equal((2, 1), (runs, maxParallel));

        // Idle again: the next request runs at once.
        await coordinator.RequestAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // A request made after both have finished starts run 3 on its own.
        Assert.Equal(3, runs);
    }

    [Fact]
    public async Task A_failed_refresh_reaches_its_caller_and_does_not_block_later_requests()
    {
        var fail = true;
        var coordinator = new RefreshCoordinator(() =>
            fail ? Task.FromException(new IOException("Dienst offline")) : Task.CompletedTask);
        // The exception from the failing run reaches the awaiting caller unchanged, as an
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => coordinator.RequestAsync());
        fail = false;
        // After the failure the coordinator is idle again, so this request runs and completes
        // instead of hanging.
        await coordinator.RequestAsync().WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Each row names a page, the model its list items bind to, and the binding paths that must
    /// appear in it.
    /// </summary>
    [Theory]
    [InlineData("DevicesPage", typeof(DeviceConfig), "StatusGlyph StatusBrush StatusLabel StatusHint StatusHintVisibility TypeLabel")]
    [InlineData("DashboardPage", typeof(DeviceConfig), "StatusGlyph StatusBrush StatusLabel StatusHint StatusHintVisibility")]
    [InlineData("ReadsPage", typeof(ReadHistoryItem), "DeviceDisplay UidDisplay ReadAtDisplay ResultDisplay DurationDisplay")]
    public void List_templates_bind_what_their_models_prepare(string page, Type model, string wanted)
    {
        // No binding is checked by the build: a misnamed path would leave a column silently empty.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "tallatro.slnx"))) root = Path.GetDirectoryName(root)!;
        // The page is read from the source tree, found by walking up to tallatro.slnx, not from
        // the build output.
        var xaml = File.ReadAllText(Path.Combine(root, "tallatro", "src", "Views", page + ".xaml"));
        // Only the plain form {Binding Name} is matched; bindings with a converter, a mode or
        // x:Bind are not collected.
        var bound = System.Text.RegularExpressions.Regex.Matches(xaml, @"\{Binding (\w+)\}").Select(m => m.Groups[1].Value).ToHashSet();
        // Every bound path must be a public property of the model, checked by reflection.
        Assert.Empty(bound.Where(path => model.GetProperty(path) is null));
        // Every wanted path must also be bound, so a removed column fails as well.
        Assert.Empty(wanted.Split(' ').Except(bound));
    }

    /// <summary>
    /// The N format gives 32 hex digits without dashes, which keeps the pipe name plain.
    /// </summary>
    private static string UniqueName(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    private static void WaitUntil(Func<bool> condition, string what, int timeoutMs = 10000)
    {
        // Polls every 20 ms; past the deadline it throws a TimeoutException that names what was
        // awaited.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }
}
