using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using tallatro_service;
using tallatro_service.Services;

namespace tallatro.Tests.Service;

/// <summary>
/// Runs the service in-process, built by the program's own Program.CreateHost, so tests reach it
/// through the real pipes and can still get at its parts (e.g. DeviceManager) from Services.
/// </summary>
public sealed class ServiceHost : IAsyncDisposable
{
    private readonly IHost _host;

    private ServiceHost(IHost host) => _host = host;

    public IServiceProvider Services => _host.Services;

    /// <summary>
    /// Deletes config.json and the databases first when clean is set.
    /// </summary>
    public static async Task<ServiceHost> StartAsync(bool clean = true)
    {
        if (clean)
        {
            // Pooled SQLite connections would keep the deleted files alive.
            SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(ServicePaths.BaseDir);
            foreach (var path in new[] { ServicePaths.ConfigFile, ServicePaths.QueueDbPath, ServicePaths.HistoryDbPath })
                File.Delete(path);
        }
        var host = Program.CreateHost([]);
        await host.StartAsync();
        return new ServiceHost(host);
    }

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// A listener on the events pipe; returns once the service is known to deliver to it.
    /// </summary>
    public async Task<EventLines> ListenAsync()
    {
        var lines = new EventLines();
        await lines.ConnectAsync();
        var events = Services.GetRequiredService<EventBroadcaster>();
        // The server adds a listener just after the connect completes, so ping until one arrives.
        for (int i = 0; i < 50 && !lines.Received.Any(e => e.GetProperty("eventType").GetString() == "test.ping"); i++)
        {
            events.Publish("test.ping", null);
            await Task.Delay(100);
        }
        return lines;
    }
}

public sealed class EventLines : IDisposable
{
    private readonly NamedPipeClientStream _pipe = new(".", EventBroadcaster.PipeName, PipeDirection.In);
    public ConcurrentQueue<JsonElement> Received { get; } = new();

    public async Task ConnectAsync()
    {
        await _pipe.ConnectAsync(5000);
        _ = Task.Run(async () =>
        {
            using var reader = new StreamReader(_pipe);
            try
            {
                while (await reader.ReadLineAsync() is { } line) Received.Enqueue(JsonDocument.Parse(line).RootElement.Clone());
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Polls for an event of the type, up to 5 s.
    /// </summary>
    public async Task<JsonElement?> WaitForAsync(string eventType)
    {
        for (int i = 0; i < 100; i++)
        {
            var found = Received.FirstOrDefault(e => e.GetProperty("eventType").GetString() == eventType);
            if (found.ValueKind != JsonValueKind.Undefined) return found;
            await Task.Delay(50);
        }
        return null;
    }

    public void Dispose() => _pipe.Dispose();
}
