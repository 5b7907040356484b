// Stand-in for the Gantner Direct.Connect access engine: loads an adapter, manages its simulated terminals and reports on the console.
using System.Reflection;
using GAT.Comms.AccessEngine.Data;
using GAT.Comms.Devices.FunLine.EventArguments;
using GAT.Comms.Devices.NetWriter;
using CardDetectedEventArgs = GAT.Comms.Devices.CardReadersHelper.CardDetectedEventArgs;

namespace DirectConnectHost;

public sealed class DirectConnectEngine(TextWriter output) : IAccessEngine, ICardReaderCommandsSection, IFunlineCommandsSection, INetWriterCommandsSection, IDisposable
{
    private static readonly Version InterfaceVersion = new(3, 0, 0, 0);
    private readonly List<SimulatedTerminal> _terminals = [];
    private Guid _adapterId;

    public IAccessEngineAdapter? Adapter { get; private set; }

    public IReadOnlyList<SimulatedTerminal> Terminals
    {
        get { lock (_terminals) return _terminals.ToList(); }
    }

    public ICardReaderCommandsSection CardReaderCommandsSection => this;
    public IFunlineCommandsSection FunlineCommandsSection => this;
    public INetWriterCommandsSection NetWriterCommandsSection => this;

    /// <summary>Loads the adapter from its assembly and brings it up the way the engine does.</summary>
    public void LoadAdapter(string assemblyPath)
    {
        var type = Assembly.LoadFrom(assemblyPath).GetTypes()
            .First(t => t.IsClass && !t.IsAbstract && typeof(IAccessEngineAdapter).IsAssignableFrom(t));
        var adapter = (IAccessEngineAdapter)Activator.CreateInstance(type)!;
        if (!adapter.SupportsInterfaceVersion(InterfaceVersion))
            throw new InvalidOperationException($"{type.FullName} does not support interface version {InterfaceVersion}.");
        _adapterId = Guid.NewGuid();
        var result = adapter.Initialize(_adapterId, this);
        if (!result.Success)
            throw new InvalidOperationException($"{type.FullName} failed to initialize: {result.ErrorCode} {result.Message}");
        Adapter = adapter;
        output.WriteLine($"Adapter {type.FullName} initialized, id {_adapterId}.");
        if (adapter.AllowsTerminalConfiguration)
            output.WriteLine($"Terminal configuration: {adapter.TerminalConfiguration}");
        adapter.Start();
        output.WriteLine("Adapter started.");
    }

    /// <summary>One console command of the tester.</summary>
    public void Execute(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (parts.FirstOrDefault()?.ToLowerInvariant())
        {
            case null:
                break;
            case "card" when parts.Length == 3:
                PresentCard(parts[1], parts[2]);
                break;
            case "remove" when parts.Length == 2:
                RemoveCard(parts[1]);
                break;
            case "list":
                var terminals = Terminals;
                for (var i = 0; i < terminals.Count; i++)
                    output.WriteLine($"{i + 1}: {terminals[i]} id={terminals[i].UniqueId} connected={terminals[i].IsConnected}");
                output.WriteLine($"{terminals.Count} terminal(s); adapter reports {Adapter?.GetDeviceStates()?.Count() ?? 0} device state(s).");
                break;
            case "config" when parts.Length == 1:
                output.WriteLine(Adapter?.TerminalConfiguration);
                break;
            case "config":
                var result = Adapter?.UpdateTerminalConfiguration(File.ReadAllText(parts[1]));
                output.WriteLine($"UpdateTerminalConfiguration: {result?.Success} {result?.Message}");
                break;
            default:
                output.WriteLine("Commands: list | card <terminal> <uid> | remove <terminal> | config [<xml file>] | quit");
                break;
        }
    }

    /// <summary>A card held to a terminal: reported to the adapter's event section for that terminal type.</summary>
    public void PresentCard(string terminal, string uid)
    {
        var device = Find(terminal);
        if (device == null || Adapter == null || !IsReady(device, "card"))
            return;
        if (device.DeviceType == ManagedDeviceType.GATWriter6000F)
        {
            Adapter.CardReaderEventSection.CardDetectedNotification(device, new CardDetectedEventArgs { CardUniqueNumber = uid });
            output.WriteLine($"{device}: card {uid} detected.");
        }
        else if (device.IsOnline)
        {
            var answer = Adapter.FunlineEventSection.GATAccessCardIdentificationRequest(device, new CardIdentificationGATAccessEventArguments { CardNumber = uid });
            output.WriteLine($"{device}: card {uid} {(answer?.IsAuthorized == true ? "authorized" : "denied")}, display \"{answer?.Texts}\".");
        }
        else
        {
            Adapter.FunlineEventSection.GATAccessCardIdentificationNotification(device, new CardIdentificationGATAccessEventArguments { CardNumber = uid });
            output.WriteLine($"{device}: card {uid} identified offline.");
        }
    }

    /// <summary>A card taken away: only a card reader reports that.</summary>
    public void RemoveCard(string terminal)
    {
        var device = Find(terminal);
        if (device == null || Adapter == null || !IsReady(device, "remove"))
            return;
        if (device.DeviceType != ManagedDeviceType.GATWriter6000F)
        {
            output.WriteLine($"{device}: a GAT Access terminal reports no card removal.");
            return;
        }
        Adapter.CardReaderEventSection.CardLostNotification(device);
        output.WriteLine($"{device}: card removed.");
    }

    public IDeviceInformation CreateFunlineDevice(ManagedDeviceType deviceType, string clientName, string remoteLocation, int tcpPort, byte address, bool isOnline)
    {
        return new SimulatedTerminal(deviceType, isOnline)
        {
            FunlineDeviceExtension = new FunlineDeviceExtension { RemoteLocation = remoteLocation, TcpPort = tcpPort, Address = address },
        };
    }

    // The adapter passes 0 and "" for a USB writer; the engine keeps them as its remote port and location.
    public IDeviceInformation CreateCardReaderDevice(ManagedDeviceType deviceType, string clientName, int remotePort, string serialNumber, bool autoScan, string remoteLocation, int arg7)
    {
        return new SimulatedTerminal(deviceType, true)
        {
            CardReaderDeviceExtension = new CardReaderDeviceExtension { SerialNumber = serialNumber, RemoteLocation = remoteLocation, RemotePort = remotePort },
            AutoScanEnabled = autoScan,
        };
    }

    public bool AddManagedDevice(Guid adapterId, IDeviceInformation device, string name)
    {
        if (adapterId != _adapterId || device is not SimulatedTerminal terminal)
            return false;
        lock (_terminals)
        {
            if (_terminals.Contains(terminal))
                return false;
            terminal.Name = name;
            _terminals.Add(terminal);
        }
        output.WriteLine($"Managed: {terminal} id={terminal.UniqueId}");
        return true;
    }

    public void RemoveManagedDevice(IDeviceInformation device)
    {
        lock (_terminals)
        {
            if (device is not SimulatedTerminal terminal || !_terminals.Remove(terminal))
                return;
        }
        output.WriteLine($"Removed: {device}");
    }

    public void Start(IDeviceInformation device) => Connect(device, true, "started");

    public void Stop(IDeviceInformation device) => Connect(device, false, "stopped");

    public bool OpenDevice(IDeviceInformation device) => Connect(device, true, "opened");

    public void CloseDevice(IDeviceInformation device) => Connect(device, false, "closed");

    public void ExecuteDirectAccessControl(IDeviceInformation device)
    {
        if (device is not SimulatedTerminal terminal || !IsReady(terminal, "open door"))
            return;
        output.WriteLine($"{terminal}: door released (direct access control).");
        Adapter?.FunlineEventSection.DirectAccessControlExecutedNotification(terminal, new DirectAccessControlEventArguments());
    }

    public object? GetDeviceInfo(IDeviceInformation device)
    {
        return device is SimulatedTerminal { IsConnected: true } terminal && IsManaged(terminal)
            ? $"GAT Writer 6000F, serial number {terminal.DeviceSerialNumber}"
            : null;
    }

    public bool SetRedLEDOn(IDeviceInformation device, short duration) => Signal(device, $"red LED on for {duration} ms");

    public bool SetGreenLEDOn(IDeviceInformation device, short duration) => Signal(device, $"green LED on for {duration} ms");

    public bool SetBeepOn(IDeviceInformation device, short duration) => Signal(device, $"beep for {duration} ms");

    // The host simulates no net writers, so there is no locker information to read.
    public LockerInfoResult? ReadLockerInfo(IDeviceInformation device) => null;

    public void Dispose()
    {
        (Adapter as IDisposable)?.Dispose();
        Adapter = null;
    }

    private bool Signal(IDeviceInformation device, string what)
    {
        if (device is not SimulatedTerminal terminal || !IsReady(terminal, what))
            return false;
        output.WriteLine($"{terminal}: {what}.");
        return true;
    }

    private bool Connect(IDeviceInformation device, bool connected, string what)
    {
        if (device is not SimulatedTerminal terminal || !IsManaged(terminal))
            return false;
        terminal.IsConnected = connected;
        output.WriteLine($"{terminal}: {what}.");
        return true;
    }

    private bool IsReady(SimulatedTerminal terminal, string what)
    {
        if (IsManaged(terminal) && terminal.IsConnected)
            return true;
        output.WriteLine($"{terminal}: not connected, {what} ignored.");
        return false;
    }

    private bool IsManaged(SimulatedTerminal terminal)
    {
        lock (_terminals) return _terminals.Contains(terminal);
    }

    // A terminal is named by its number in "list" or by its id, remote location or serial number.
    private SimulatedTerminal? Find(string key)
    {
        var terminals = Terminals;
        var found = int.TryParse(key, out var number) && number >= 1 && number <= terminals.Count
            ? terminals[number - 1]
            : terminals.FirstOrDefault(t => string.Equals(t.UniqueId, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.FunlineDeviceExtension?.RemoteLocation, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(t.CardReaderDeviceExtension?.SerialNumber, key, StringComparison.OrdinalIgnoreCase));
        if (found == null)
            output.WriteLine($"No terminal {key}; see list.");
        return found;
    }
}
