// Stand-in for FEIG readers and the transponders held to them: network readers listen on the address
// they are given (loopback), USB readers sit behind the simulated USB of stubs/FeigReader.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using FeigReader;

namespace FeigReaderSim;

public sealed class SimulatedReader(string name, string readerType, string serialNumber)
{
    private readonly ConcurrentDictionary<string, byte> _field = new();
    private readonly ConcurrentQueue<string> _actions = new();
    internal readonly ConcurrentDictionary<TcpClient, byte> Sessions = new();

    public string Name { get; } = name;
    public string ReaderType { get; } = readerType;
    public string SerialNumber { get; } = serialNumber;
    /// <summary>What the reader was told to do ("OUTPUT 1 1500", "LED Red 1000", "BEEP 1000").</summary>
    public IReadOnlyCollection<string> Actions => _actions;
    public IReadOnlyCollection<string> Field => _field.Keys.ToArray();
    public event Action<SimulatedReader, string>? ActionPerformed;

    public void Present(string uid) => _field[uid.ToUpperInvariant()] = 0;
    public void Remove(string uid) => _field.TryRemove(uid.ToUpperInvariant(), out _);
    public void RemoveAll() => _field.Clear();

    internal string Handle(string[] request)
    {
        switch (request[0])
        {
            case "INFO":
                return $"OK {ReaderType} {SerialNumber}";
            case "INVENTORY":
                return "OK " + string.Join(' ', _field.Keys);
            case "OUTPUT" when request.Length == 3 && request[1] is "1" or "2":
            case "LED" when request.Length == 3 && request[1] is "Green" or "Red":
            case "BEEP" when request.Length == 2:
                var action = string.Join(' ', request);
                _actions.Enqueue(action);
                ActionPerformed?.Invoke(this, action);
                return "OK";
            default:
                return "ERR unsupported: " + string.Join(' ', request);
        }
    }
}

/// <summary>Holds the simulated readers and answers their sessions until disposed.</summary>
public sealed class ReaderSimulator : IDisposable
{
    private readonly ConcurrentDictionary<string, (SimulatedReader Reader, TcpListener? Listener)> _readers = new();
    private readonly ConcurrentDictionary<uint, SimulatedReader> _usb = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _usbBus;

    public IEnumerable<SimulatedReader> Readers => _readers.Values.Select(r => r.Reader);

    public SimulatedReader? Find(string name) => _readers.TryGetValue(name, out var r) ? r.Reader : null;

    /// <summary>Port 0 takes a free port; the reader's Name is "ip:port" with the port taken.</summary>
    public SimulatedReader AddNetworkReader(string ip, int port, string readerType = "CPR50_XX")
    {
        var listener = new TcpListener(IPAddress.Parse(ip), port);
        listener.Start();
        var endPoint = (IPEndPoint)listener.LocalEndpoint;
        var reader = new SimulatedReader($"{ip}:{endPoint.Port}", readerType, $"NET{endPoint.Port}");
        _readers[reader.Name] = (reader, listener);
        _ = AcceptAsync(listener, reader);
        return reader;
    }

    /// <summary>Plugs a USB reader in; the simulated USB starts listening with the first one.</summary>
    public SimulatedReader AddUsbReader(uint scanIndex, string readerType = "CPR30pro")
    {
        if (_usbBus == null)
        {
            _usbBus = new TcpListener(ReaderConnection.UsbBusEndPoint);
            _usbBus.Start();
            _ = AcceptAsync(_usbBus, null);
        }
        var reader = new SimulatedReader($"usb{scanIndex}", readerType, $"USB{scanIndex:D4}");
        _readers[reader.Name] = (reader, null);
        _usb[scanIndex] = reader;
        return reader;
    }

    /// <summary>Unplugs a reader (or takes it off the network): its sessions are cut.</summary>
    public bool Unplug(string name)
    {
        if (!_readers.TryRemove(name, out var entry))
            return false;
        entry.Listener?.Stop();
        foreach (var pair in _usb.Where(p => p.Value == entry.Reader))
            _usb.TryRemove(pair.Key, out _);
        foreach (var session in entry.Reader.Sessions.Keys)
            session.Dispose();
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        foreach (var name in _readers.Keys)
            Unplug(name);
        _usbBus?.Stop();
    }

    private async Task AcceptAsync(TcpListener listener, SimulatedReader? reader)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or OperationCanceledException)
            {
                return;
            }
            _ = ServeAsync(client, reader);
        }
    }

    /// <summary>A USB session starts unbound: SCAN lists the readers, OPEN n binds it to one.</summary>
    private async Task ServeAsync(TcpClient client, SimulatedReader? reader)
    {
        using var owned = client;
        reader?.Sessions.TryAdd(client, 0);
        try
        {
            var stream = client.GetStream();
            using var input = new StreamReader(stream, new UTF8Encoding(false));
            using var output = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            while (await input.ReadLineAsync(_stop.Token) is { } line)
            {
                var request = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string reply;
                if (request.Length == 0)
                    reply = "ERR empty request";
                else if (reader != null)
                    reply = reader.Handle(request);
                else if (request[0] == "SCAN")
                    reply = "OK " + string.Join(' ', _usb.OrderBy(p => p.Key).Select(p => $"{p.Key}:{p.Value.ReaderType}:{p.Value.SerialNumber}"));
                else if (request[0] == "OPEN" && request.Length == 2 && uint.TryParse(request[1], out var index) && _usb.TryGetValue(index, out var found))
                {
                    reader = found;
                    reader.Sessions.TryAdd(client, 0);
                    reply = "OK";
                }
                else
                    reply = "ERR no USB reader opened";
                await output.WriteLineAsync(reply.AsMemory(), _stop.Token);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
        finally
        {
            reader?.Sessions.TryRemove(client, out _);
        }
    }
}
