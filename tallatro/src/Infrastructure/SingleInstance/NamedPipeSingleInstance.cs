using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using tallatro.Core.Abstractions;
using tallatro.Infrastructure.Logging;

namespace tallatro.Infrastructure.SingleInstance;

/// <summary>
/// Single-instance guard: the first process owns the named mutex and listens on the pipe; a later
/// process sends its command (one line, e.g. "show-window") to the first one and ends.
/// </summary>
public sealed class NamedPipeSingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private bool _disposed;

    public NamedPipeSingleInstance(IAppProfile profile)
        : this(profile.MutexName, profile.SingleInstancePipeName)
    {
    }

    public NamedPipeSingleInstance(string mutexName, string pipeName)
    {
        _pipeName = pipeName;
        _mutex = new Mutex(true, mutexName, out var createdNew);
        IsFirstInstance = createdNew;
    }

    public bool IsFirstInstance { get; }

    /// <summary>Raised on a pool thread for every command a later instance sends.</summary>
    public event EventHandler<string>? CommandReceived;

    /// <summary>
    /// Returns once the first pipe server exists, so a command sent right after this finds a
    /// listener; the accept loop then runs in the background until Dispose.
    /// </summary>
    public Task StartListeningAsync()
    {
        var server = CreateServer();
        _ = Task.Run(() => ListenAsync(server));
        return Task.CompletedTask;
    }

    /// <summary>Sends one command to the first instance; false if none answered in time.</summary>
    public bool TrySendCommand(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            client.Connect(3000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(command);
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            AppLogger.WriteMessage($"Befehl „{command}“ an die laufende Instanz nicht zugestellt: {ex.Message}");
            return false;
        }
    }

    private NamedPipeServerStream CreateServer() => new(_pipeName, PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ListenAsync(NamedPipeServerStream server)
    {
        var token = _cts.Token;
        while (true)
        {
            NamedPipeServerStream next;
            try
            {
                await server.WaitForConnectionAsync(token);
                // The next server exists before this one closes, so a start right after this one
                // still finds a listener.
                next = CreateServer();
            }
            catch (Exception ex)
            {
                server.Dispose();
                if (ex is not OperationCanceledException)
                    AppLogger.Write(ex);
                return;
            }

            try
            {
                using (server)
                using (var reader = new StreamReader(server))
                {
                    var command = (await reader.ReadLineAsync(token))?.Trim();
                    if (!string.IsNullOrEmpty(command))
                        CommandReceived?.Invoke(this, command);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A broken client connection must not end listening for the next one.
                AppLogger.Write(ex);
            }
            catch (OperationCanceledException)
            {
                next.Dispose();
                return;
            }
            server = next;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _cts.Cancel();
        if (IsFirstInstance)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Released from another thread than the owner; closing the handle below frees it.
            }
        }
        _mutex.Dispose();
    }
}
