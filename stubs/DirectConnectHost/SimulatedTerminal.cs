// Stand-in for a terminal managed by the Gantner Direct.Connect access engine (GAT Access 6100F or USB GAT Writer 6000F), simulated in memory.
using GAT.Comms.AccessEngine.Data;

namespace DirectConnectHost;

public sealed class SimulatedTerminal : IDeviceInformation, IFunlinePropertiesSection, ICardReaderPropertiesSection
{
    public SimulatedTerminal(ManagedDeviceType deviceType, bool isOnline)
    {
        DeviceType = deviceType;
        IsOnline = isOnline;
    }

    public string UniqueId { get; } = Guid.NewGuid().ToString();
    public ManagedDeviceType DeviceType { get; }
    public string Name { get; set; } = "";

    // An online GAT Access asks the host for every card; an offline one decides itself and only notifies.
    public bool IsOnline { get; }

    // Set by FunlineCommandsSection.Start/Stop and CardReaderCommandsSection.OpenDevice/CloseDevice.
    public bool IsConnected { get; set; }
    public bool AutoScanEnabled { get; set; }
    public string DeviceSerialNumber => CardReaderDeviceExtension?.SerialNumber ?? "";

    public IFunlinePropertiesSection? FunlinePropertiesSection => DeviceType == ManagedDeviceType.GATAccess ? this : null;
    public ICardReaderPropertiesSection? CardReaderPropertiesSection => DeviceType == ManagedDeviceType.GATWriter6000F ? this : null;
    public FunlineDeviceExtension? FunlineDeviceExtension { get; init; }
    public CardReaderDeviceExtension? CardReaderDeviceExtension { get; init; }
    public NetWriterDeviceExtension? NetWriterDeviceExtension => null;

    public override string ToString() => FunlineDeviceExtension != null
        ? $"{Name} [{DeviceType} {FunlineDeviceExtension.RemoteLocation}:{FunlineDeviceExtension.TcpPort}]"
        : $"{Name} [{DeviceType} SN {DeviceSerialNumber}]";
}
