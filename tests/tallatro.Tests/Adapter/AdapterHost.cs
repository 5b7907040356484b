/*
 * Test helpers that run the adapter inside the test process and drive it through the shared
 * config.json. WriteConfig writes the device list, Load creates a DirectConnectEngine and loads
 * obmeNex.dll from the test output folder, and Start does both and then blocks until there is one
 * connected terminal per device. WaitFor and WaitForAsync poll a condition and fail the test
 * through an assertion once the timeout passes. AdapterEventsListener is the receiving end of the
 * events pipe and keeps each connection's full text as one queued message.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using DirectConnectHost;
using Xunit;

namespace tallatro.Tests.Adapter;

/// <summary>The stand-in Direct.Connect host with the adapter loaded, in this process.</summary>
internal static class AdapterHost
{
    public const string AccessDevice = """{"id":"a","type":"GANTNER_DIRECT_CONNECT","name":"Eingang","parameters":{"GantnerDeviceType":"GATAccess","IpAddress":"127.0.0.1","Port":"9100"}}""";
    public const string WriterDevice = """{"id":"w","type":"GANTNER_DIRECT_CONNECT","name":"Theke","parameters":{"GantnerDeviceType":"GATWriter6000F","SerialNumber":"SN1"}}""";

    /// <summary>
    /// The path is machine-wide under the common application data folder, so every test that writes
    /// it shares one file and overwrites the others' devices.
    /// </summary>
    public static string ConfigPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorvoRo", "tallatro-service", "config.json");

    public static void WriteConfig(params string[] devices)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // The device JSON strings are joined verbatim; with no devices the result is an empty
        // devices array.
        File.WriteAllText(ConfigPath, "{\"devices\":[" + string.Join(",", devices) + "]}");
    }

    /// <summary>Writes config.json with the devices, loads the adapter and waits until it has started their terminals.</summary>
    public static DirectConnectEngine Start(TextWriter output, params string[] devices)
    {
        WriteConfig(devices);
        var engine = Load(output);
        // Only connected terminals are counted, so Start returns once the adapter has read the
        // file and connected each device; with zero devices the condition holds at once.
        WaitFor(() => engine.Terminals.Count(t => t.IsConnected) == devices.Length);
        return engine;
    }

    public static DirectConnectEngine Load(TextWriter output)
    {
        // Synchronized serializes writes to the test's writer, which tests later read back with
        // ToString to check the engine's log lines.
        var engine = new DirectConnectEngine(TextWriter.Synchronized(output));
        engine.LoadAdapter(Path.Combine(AppContext.BaseDirectory, "obmeNex.dll"));
        return engine;
    }

    public static void WaitFor(Func<bool> condition, int timeoutMs = 5000) =>
        WaitForAsync(() => Task.FromResult(condition()), timeoutMs).GetAwaiter().GetResult();

    public static async Task WaitForAsync(Func<Task<bool>> condition, int timeoutMs = 5000)
    {
        var watch = Stopwatch.StartNew();
        // The condition is checked before the first delay, so one that is already true returns at
        // once; a false one past timeoutMs fails through Assert.True, not through a
        // TimeoutException.
        while (!await condition())
        {
            Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Bedingung nicht rechtzeitig erfüllt.");
            await Task.Delay(20);
        }
    }
}

/// <summary>The service's side of tallatro-gantner-adapter-events: collects what each connection sends.</summary>
internal sealed class AdapterEventsListener : IDisposable
{
    private const string PipeName = "tallatro-gantner-adapter-events";
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    public AdapterEventsListener()
    {
        var first = Create();
        _loop = Task.Run(() => Loop(first));
    }

    public ConcurrentQueue<string> Messages { get; } = new();

    /// <summary>
    /// Two server instances are allowed, so the next one can already exist while the current
    /// connection is still being read.
    /// </summary>
    private static NamedPipeServerStream Create() => new(PipeName, PipeDirection.In, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task Loop(NamedPipeServerStream server)
    {
        while (true)
        {
            try
            {
                await server.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            // The next instance is opened first so that the adapter's next connect is not reset.
            var next = Create();
            // ReadToEndAsync reads until the client closes its end, so each connection becomes one
            // message however many lines it sends.
            using (var reader = new StreamReader(server))
                Messages.Enqueue(await reader.ReadToEndAsync());
            server = next;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        // Waits at most two seconds for the loop to see the cancellation; the read of an open
        // connection takes no token.
        _loop.Wait(2000);
    }
}
