/*
 * Connects an access engine to two kinds of terminals described in an XML terminal configuration,
 * and exposes them to local clients through a named pipe. Start watches the configuration file,
 * runs a pipe command server on a long-running task, and creates and registers the configured
 * devices on a background task. Each file change schedules a reload after 750 ms without further
 * changes; the reload stops every managed device and starts them again from the current
 * configuration. The pipe server reads one JSON command per connection, finds the target among the
 * managed devices, runs an LED/buzzer, door or status action and writes back a JSON response. The
 * device list, the watcher and the reload timer are shared across threads under one lock, and
 * Dispose stops the pipe, then the watcher and timer, then the devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using GAT.Comms.AccessEngine.Data;

namespace obmeNex
{
    public sealed class obmeNex : IAccessEngineAdapter, IDisposable
    {
        private const string ClientName = "obmeNex";
        private const string CommandPipeName = "tallatro-gantner-adapter-commands";
        private const string GatAccessDeviceType = "GATAccess";
        private const string GatWriter6000FDeviceType = "GATWriter6000F";
        private const int DefaultGatAccessTcpPort = 8193;

        /// <summary>
        /// Built-in configuration with one terminal of each supported type, both disabled, so
        /// StartConfiguredDevices starts nothing from it until a terminal is enabled; its type
        /// values must equal the device type constants above, which StartConfiguredDevices compares
        /// them against.
        /// </summary>
        private const string DefaultTerminalConfiguration =
@"<terminals ID=""1"" TYPE=""GROUP"" TEXT=""dorvoRo terminals"" HELPID=""0"">
  <terminal ID=""1"" TYPE=""GROUP"" TEXT=""GAT-Access6100F"" HELPID=""0"" ALLOWEDIT=""true"">
    <enabled ID=""1"" TYPE=""FIELD"" TEXT=""Enabled"" DATATYPE=""BOOLEAN"" DESCRIPTION=""Start this terminal."" MINVALUE="""" MAXVALUE="""" VALUESLIST="""" HELPID=""0"">false</enabled>
    <type ID=""2"" TYPE=""FIELD"" TEXT=""Type"" DATATYPE=""TEXT"" DESCRIPTION=""GANTNER terminal type."" MINVALUE="""" MAXVALUE="""" VALUESLIST=""GATAccess#GATWriter6000F"" HELPID=""0"" READONLY=""true"">GATAccess</type>
    <remoteLocation ID=""3"" TYPE=""FIELD"" TEXT=""Remote location"" DATATYPE=""TEXT"" DESCRIPTION=""IP address or host name of the GAT-Access6100F."" MINVALUE="""" MAXVALUE="""" VALUESLIST="""" HELPID=""0""></remoteLocation>
    <tcpPort ID=""4"" TYPE=""FIELD"" TEXT=""TCP port"" DATATYPE=""INTEGER"" DESCRIPTION=""TCP port of the terminal."" MINVALUE=""1"" MAXVALUE=""65535"" VALUESLIST="""" HELPID=""0"">8193</tcpPort>
    <address ID=""5"" TYPE=""FIELD"" TEXT=""Address"" DATATYPE=""INTEGER"" DESCRIPTION=""Internal terminal address."" MINVALUE=""0"" MAXVALUE=""255"" VALUESLIST="""" HELPID=""0"">255</address>
    <isOnline ID=""6"" TYPE=""FIELD"" TEXT=""Is online"" DATATYPE=""BOOLEAN"" DESCRIPTION=""Start as online terminal."" MINVALUE="""" MAXVALUE="""" VALUESLIST="""" HELPID=""0"">true</isOnline>
  </terminal>
  <terminal ID=""2"" TYPE=""GROUP"" TEXT=""USB GAT-Writer 6000F"" HELPID=""0"" ALLOWEDIT=""true"">
    <enabled ID=""1"" TYPE=""FIELD"" TEXT=""Enabled"" DATATYPE=""BOOLEAN"" DESCRIPTION=""Start this terminal."" MINVALUE="""" MAXVALUE="""" VALUESLIST="""" HELPID=""0"">false</enabled>
    <type ID=""2"" TYPE=""FIELD"" TEXT=""Type"" DATATYPE=""TEXT"" DESCRIPTION=""GANTNER terminal type."" MINVALUE="""" MAXVALUE="""" VALUESLIST=""GATAccess#GATWriter6000F"" HELPID=""0"" READONLY=""true"">GATWriter6000F</type>
    <serialNumber ID=""3"" TYPE=""FIELD"" TEXT=""Serial number"" DATATYPE=""TEXT"" DESCRIPTION=""Serial number of the USB writer. Leave empty only if exactly one writer is connected."" MINVALUE="""" MAXVALUE="""" VALUESLIST="""" HELPID=""0""></serialNumber>
    <autoScan ID=""4"" TYPE=""FIELD"" TEXT=""Auto scan"" DATATYPE=""BOOLEAN"" DESCRIPTION=""Let Direct.Connect scan for the USB writer."" MINVALUE="""" MAXVALUE="""" VALUESLIST="""" HELPID=""0"">true</autoScan>
  </terminal>
</terminals>";

        /// <summary>
        /// Holds only devices that AccessEngine.AddManagedDevice accepted; commands are resolved
        /// against this list and StopManagedDevicesCore empties it.
        /// </summary>
        private readonly List<IDeviceInformation> _managedDevices = new List<IDeviceInformation>();
        /// <summary>
        /// A single lock for the device list, the watcher and the reload timer, taken by device
        /// start/stop, command lookup, change handling and Dispose.
        /// </summary>
        private readonly object _deviceSync = new object();
        private string _terminalConfiguration = DefaultTerminalConfiguration;
        /// <summary>
        /// True while the stored configuration came from the service source; the getter uses it so
        /// that a later readable service config with no terminals reverts to the default instead of
        /// keeping terminals the service no longer lists.
        /// </summary>
        private bool _terminalConfigurationFromService;
        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// One-shot timer, created on the first file change, that each further change pushes back,
        /// so a burst of change events leads to a single reload.
        /// </summary>
        private Timer _configReloadTimer;
        private CancellationTokenSource _commandServerCancellation;
        private Task _commandServerTask;

        public Guid AdapterId { get; private set; }
        public IAccessEngine AccessEngine { get; private set; }

        public IFunlineEventsSection FunlineEventSection { get; private set; }
        public IAccessEventsSection AccessEventSection { get; private set; }
        public INetWriterEventsSection NetWriterEventSection { get; private set; }
        public ICardReaderEventsSection CardReaderEventSection { get; private set; }
        /// <summary>
        /// Mobile and configuration events are not handled; both sections are always null.
        /// </summary>
        public IMobileEventsSection MobileEventsSection { get { return null; } }
        public IConfigurationEventsSection ConfigurationEventsSection { get { return null; } }

        public bool AllowsGeneralConfiguration { get { return false; } }
        public bool AllowsTerminalConfiguration { get { return true; } }
        public string GeneralConfiguration { get { return string.Empty; } }
        public string GeneralConfigurationHelpText { get { return string.Empty; } }
        public string TerminalConfiguration
        {
            get
            {
                // Every read queries the service source again and may replace the stored
                // configuration, so reading this property has side effects; StartConfiguredDevices
                // reads it on each start and reload.
                string serviceConfiguration = TallaTroTerminalConfigurationSource.TryBuildFromServiceConfig();
                if (!string.IsNullOrWhiteSpace(serviceConfiguration))
                {
                    _terminalConfiguration = serviceConfiguration;
                    _terminalConfigurationFromService = true;
                    AdapterLog.Info("TerminalConfiguration loaded from service config.");
                }
                else
                {
                    // A readable service config without Gantner devices stops the terminals that an
                    // earlier one started; an unreadable one (null) keeps them.
                    if (serviceConfiguration != null && _terminalConfigurationFromService)
                    {
                        _terminalConfiguration = DefaultTerminalConfiguration;
                        _terminalConfigurationFromService = false;
                    }
                    AdapterLog.Info("TerminalConfiguration fallback/default is used.");
                }
                return _terminalConfiguration;
            }
        }

        public string TerminalConfigurationHelpText
        {
            get
            {
                return "Configure GAT-Access6100F and USB GAT-Writer 6000F terminals for dorvoRo.";
            }
        }

        /// <summary>
        /// No terminal prototypes are offered; null is returned on every read.
        /// </summary>
        public Dictionary<string, string> TerminalPrototypes { get { return null; } }

        /// <summary>
        /// Always reports success; the event sections created here stay in place for the adapter's
        /// lifetime.
        /// </summary>
        public AdapterResult Initialize(Guid uniqueId, IAccessEngine accessEngine)
        {
            AdapterId = uniqueId;
            AccessEngine = accessEngine;
            AdapterLog.Version("Initialize");
            AdapterLog.Info("Initialize adapterId=" + AdapterId);

            FunlineEventSection = new DorvoroFunlineEventsSection();
            AccessEventSection = new DorvoroAccessEventsSection();
            NetWriterEventSection = new DorvoroNetWriterEventsSection();
            CardReaderEventSection = new DorvoroCardReaderEventsSection();

            return new AdapterResult(true, 0, "");
        }

        /// <summary>
        /// The devices start on a separate task, so Start returns before any terminal is created,
        /// and a command that arrives early finds no device.
        /// </summary>
        public void Start()
        {
            AdapterLog.Info("Start called.");
            StartConfigWatcher();
            StartCommandServer();
            Task.Factory.StartNew(StartConfiguredDevices);
        }

        public bool SupportsInterfaceVersion(Version interfaceVersion)
        {
            bool supported = interfaceVersion == new Version(3, 0, 0, 0);
            AdapterLog.Info("SupportsInterfaceVersion requested=" + interfaceVersion + " supported=" + supported);
            return supported;
        }

        public void CommunicationDebug(IDeviceInformation device, bool incoming, string data)
        {
            AdapterLog.Info(
                "CommunicationDebug " +
                (incoming ? "in" : "out") +
                " device=" + GantnerAdapterEventPublisher.DescribeDevice(device) +
                " data=" + data);
        }

        public void ConnectionClosed(IDeviceInformation device)
        {
            AdapterLog.Info("ConnectionClosed device=" + GantnerAdapterEventPublisher.DescribeDevice(device));
        }

        public AdapterResult UpdateGeneralConfiguration(string updatedConfiguration)
        {
            return new AdapterResult(true, 0, "");
        }

        /// <summary>
        /// A blank value is ignored, but success is still returned. An accepted value is used only
        /// until the next property read that gets a non-blank service configuration, which replaces
        /// it. Devices are not restarted here; the new value takes effect on the next start or
        /// reload.
        /// </summary>
        public AdapterResult UpdateTerminalConfiguration(string updatedConfiguration)
        {
            if (!string.IsNullOrWhiteSpace(updatedConfiguration))
            {
                _terminalConfiguration = updatedConfiguration;
                _terminalConfigurationFromService = false;
                AdapterLog.Info("UpdateTerminalConfiguration accepted custom configuration length=" + updatedConfiguration.Length);
            }
            return new AdapterResult(true, 0, "");
        }

        public IEnumerable<DeviceStateInformation> GetDeviceStates()
        {
            // No device states are reported; an empty array is returned.
            return new DeviceStateInformation[0];
        }

        public void Dispose()
        {
            AdapterLog.Info("Dispose called.");
            // The pipe server stops first, so no command can reach a device while the devices
            // below are being stopped.
            StopCommandServer();
            // Under the watcher handler's lock, so a change arriving now creates no new timer.
            lock (_deviceSync)
            {
                if (_configReloadTimer != null)
                {
                    _configReloadTimer.Dispose();
                    _configReloadTimer = null;
                }
                if (_configWatcher != null)
                {
                    _configWatcher.EnableRaisingEvents = false;
                    _configWatcher.Dispose();
                    _configWatcher = null;
                }
            }
            StopManagedDevices();
        }

        /// <summary>
        /// Runs at most one server loop; a second call while a task exists does nothing.
        /// </summary>
        private void StartCommandServer()
        {
            if (_commandServerTask != null)
            {
                return;
            }

            _commandServerCancellation = new CancellationTokenSource();
            // LongRunning keeps the blocking WaitForConnection loop off the shared pool threads
            // for the adapter's lifetime.
            _commandServerTask = Task.Factory.StartNew(
                () => RunCommandServer(_commandServerCancellation.Token),
                _commandServerCancellation.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            AdapterLog.Info("Command server started. pipe=" + CommandPipeName);
        }

        private void StopCommandServer()
        {
            if (_commandServerCancellation == null)
            {
                return;
            }

            try
            {
                // WaitForConnection is synchronous and does not observe the token, so after
                // cancelling, a short client connection wakes the loop, which then sees the
                // cancellation and exits.
                _commandServerCancellation.Cancel();
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", CommandPipeName, PipeDirection.Out))
                {
                    // Waits at most 50 ms; a timeout or a missing server throws and is ignored,
                    // because the task is already marked to stop.
                    pipe.Connect(50);
                }
            }
            catch
            {
            }
            finally
            {
                // The server task is not awaited; its reference is cleared at once, which lets a
                // later StartCommandServer start a new loop.
                _commandServerCancellation.Dispose();
                _commandServerCancellation = null;
                _commandServerTask = null;
            }
        }

        private void RunCommandServer(CancellationToken cancellationToken)
        {
            // Holds the pipe instance opened in advance for the next client, carried across
            // iterations and disposed when the loop ends.
            NamedPipeServerStream next = null;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Up to two instances may exist at once, enough for the connected one and the
                    // one opened in advance for the next client.
                    using (NamedPipeServerStream server = next ?? new NamedPipeServerStream(CommandPipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.None))
                    {
                        next = null;
                        // An exception here or in the handling below is logged unless the loop is
                        // stopping, and the loop goes on with the instance opened in advance, if
                        // there is one.
                        server.WaitForConnection();
                        if (cancellationToken.IsCancellationRequested)
                        {
                            break;
                        }

                        // On Unix the pipe is one listening socket that closes with its last server
                        // instance and resets the clients queued on it, so the next instance is
                        // opened before this one closes.
                        next = new NamedPipeServerStream(CommandPipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.None);
                        // One command is handled per connection; disposing the server at the end
                        // of the using block closes that client's connection after the response.
                        AdapterCommandDto command = ReadCommand(server);
                        AdapterCommandResponseDto response = ExecuteCommand(command);
                        WriteResponse(server, response);
                    }
                }
                catch (Exception ex)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        AdapterLog.Error("Command server failed.", ex);
                    }
                }
            }
            if (next != null)
            {
                next.Dispose();
            }
        }

        /// <summary>
        /// Only the first line is read, and a blank or missing line yields null, which
        /// ExecuteCommand answers as an unsupported command.
        /// </summary>
        private static AdapterCommandDto ReadCommand(Stream stream)
        {
            // leaveOpen is true, so disposing the reader does not close the pipe that the response
            // is written to afterwards.
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
            {
                string line = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                {
                    return null;
                }

                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(line)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AdapterCommandDto));
                    return (AdapterCommandDto)serializer.ReadObject(ms);
                }
            }
        }

        /// <summary>
        /// The JSON is written with no line terminator; the client sees the end of the response
        /// when the server closes the connection.
        /// </summary>
        private static void WriteResponse(Stream stream, AdapterCommandResponseDto response)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AdapterCommandResponseDto));
                serializer.WriteObject(ms, response);
                byte[] bytes = ms.ToArray();
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private AdapterCommandResponseDto ExecuteCommand(AdapterCommandDto command)
        {
            // The four command names are compared without regard to case; null, unknown and
            // missing names all get the same failure.
            if (command == null ||
                (!string.Equals(command.Command, "controlLedBuzzer", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(command.Command, "openDoor", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(command.Command, "unlockDevice", StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(command.Command, "getStatus", StringComparison.OrdinalIgnoreCase)))
            {
                return AdapterCommandResponseDto.Fail("Unsupported command.");
            }

            IDeviceInformation device;
            // First looks for an explicit identity match in list order; only if none matches does
            // it fall back to the device type, which needs exactly one device of that type.
            lock (_deviceSync)
            {
                device = _managedDevices.FirstOrDefault(x => MatchesDevice(x, command));
                if (device == null)
                {
                    device = FindSingleDeviceByType(command);
                }
            }

            if (device == null)
            {
                return AdapterCommandResponseDto.Fail("Device not managed by adapter.");
            }

            try
            {
                // A status query returns before logging and uses no LED or door command. For an
                // access terminal it reports the connection flag; for a writer, any device info
                // from the engine counts as connected, and only then is the serial number read.
                if (string.Equals(command.Command, "getStatus", StringComparison.OrdinalIgnoreCase))
                {
                    bool connected;
                    string serialNumber = null;
                    if (device.DeviceType == ManagedDeviceType.GATAccess)
                    {
                        connected = device.FunlinePropertiesSection.IsConnected;
                    }
                    else if (device.DeviceType == ManagedDeviceType.GATWriter6000F)
                    {
                        connected = AccessEngine.CardReaderCommandsSection.GetDeviceInfo(device) != null;
                        if (connected)
                        {
                            serialNumber = device.CardReaderPropertiesSection.DeviceSerialNumber;
                        }
                    }
                    else
                    {
                        return AdapterCommandResponseDto.Fail("Unsupported status device type.");
                    }

                    return new AdapterCommandResponseDto
                    {
                        Success = true,
                        Message = "",
                        Connected = connected,
                        SerialNumber = serialNumber
                    };
                }

                AdapterLog.Info(
                    "Executing command. command=" + command.Command +
                    " deviceId=" + command.DeviceId +
                    " device=" + GantnerAdapterEventPublisher.DescribeDevice(device));

                // openDoor and unlockDevice do the same thing; on a writer both fail, and on an
                // access terminal both run direct access control.
                bool isDoorCommand =
                    string.Equals(command.Command, "openDoor", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(command.Command, "unlockDevice", StringComparison.OrdinalIgnoreCase);

                if (device.DeviceType == ManagedDeviceType.GATWriter6000F)
                {
                    if (isDoorCommand)
                    {
                        return AdapterCommandResponseDto.Fail("Device command is not supported by GAT Writer.");
                    }

                    return ExecuteCardReaderFeedback(device, command);
                }

                if (device.DeviceType == ManagedDeviceType.GATAccess)
                {
                    if (isDoorCommand) return ExecuteGatAccessCommand(device, command);

                    return AdapterCommandResponseDto.Ok();
                }

                return AdapterCommandResponseDto.Fail("Unsupported device type.");
            }
            catch (Exception ex)
            {
                // Any exception from the engine becomes a failed response carrying the exception
                // message, so the pipe client always gets an answer.
                AdapterLog.Error("Command execution failed. device=" + GantnerAdapterEventPublisher.DescribeDevice(device), ex);
                return AdapterCommandResponseDto.Fail(ex.Message);
            }
        }

        /// <summary>
        /// The result combines the engine calls with OR, so the response is a success when at least
        /// one call returns true. If neither LedOn nor BuzzerOn is set, no call is made and the
        /// response is a failure. Any colour other than Red, including an empty one, turns on the
        /// green LED.
        /// </summary>
        private AdapterCommandResponseDto ExecuteCardReaderFeedback(IDeviceInformation device, AdapterCommandDto command)
        {
            short duration = ToDuration(command.DurationMs);
            bool ok = false;
            if (command.LedOn)
            {
                if (string.Equals(command.LedColor, "Red", StringComparison.OrdinalIgnoreCase))
                {
                    ok |= AccessEngine.CardReaderCommandsSection.SetRedLEDOn(device, duration);
                }
                else
                {
                    ok |= AccessEngine.CardReaderCommandsSection.SetGreenLEDOn(device, duration);
                }
            }

            if (command.BuzzerOn)
            {
                ok |= AccessEngine.CardReaderCommandsSection.SetBeepOn(device, duration);
            }

            if (!ok)
            {
                return AdapterCommandResponseDto.Fail("Card reader command returned false.");
            }

            return AdapterCommandResponseDto.Ok();
        }

        private AdapterCommandResponseDto ExecuteGatAccessCommand(IDeviceInformation device, AdapterCommandDto command)
        {
            AccessEngine.FunlineCommandsSection.ExecuteDirectAccessControl(device);
            return AdapterCommandResponseDto.Ok();
        }

        /// <summary>
        /// The checks run in order of priority: a matching DirectConnectDeviceId, then a matching
        /// serial number, then a matching remote location. An empty TcpPort matches any port, so a
        /// command with location "host-a" and no port selects the first device at host-a. All
        /// comparisons ignore case, and blank command fields never match.
        /// </summary>
        private static bool MatchesDevice(IDeviceInformation device, AdapterCommandDto command)
        {
            if (device == null || command == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(command.DirectConnectDeviceId) &&
                string.Equals(command.DirectConnectDeviceId, GantnerAdapterEventPublisher.ReadDeviceUniqueId(device), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(command.SerialNumber) &&
                string.Equals(command.SerialNumber, GantnerAdapterEventPublisher.ReadSerialNumber(device), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(command.RemoteLocation) &&
                string.Equals(command.RemoteLocation, GantnerAdapterEventPublisher.ReadRemoteLocation(device), StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(command.TcpPort) ||
                string.Equals(command.TcpPort, GantnerAdapterEventPublisher.ReadPort(device), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Must run under _deviceSync, because it reads the shared list. With two writers
        /// configured and no identity given, it returns null and the command fails as not managed.
        /// </summary>
        private IDeviceInformation FindSingleDeviceByType(AdapterCommandDto command)
        {
            if (command == null || string.IsNullOrWhiteSpace(command.DeviceType))
            {
                return null;
            }

            ManagedDeviceType? expectedType = ToManagedDeviceType(command.DeviceType);
            if (expectedType == null)
            {
                return null;
            }

            List<IDeviceInformation> sameTypeDevices =
                _managedDevices.Where(x => x != null && x.DeviceType == expectedType.Value).ToList();
            if (sameTypeDevices.Count != 1)
            {
                return null;
            }

            return sameTypeDevices[0];
        }

        private static ManagedDeviceType? ToManagedDeviceType(string deviceType)
        {
            if (string.Equals(deviceType, GatAccessDeviceType, StringComparison.OrdinalIgnoreCase))
            {
                return ManagedDeviceType.GATAccess;
            }
            if (string.Equals(deviceType, GatWriter6000FDeviceType, StringComparison.OrdinalIgnoreCase))
            {
                return ManagedDeviceType.GATWriter6000F;
            }

            return null;
        }

        /// <summary>
        /// Clamps to the range the engine takes: 0 or less becomes 1, 40000 becomes 32767 and 500
        /// stays 500.
        /// </summary>
        private static short ToDuration(int durationMs)
        {
            if (durationMs < 1)
            {
                return 1;
            }
            if (durationMs > short.MaxValue)
            {
                return short.MaxValue;
            }
            return (short)durationMs;
        }

        /// <summary>
        /// Holds the lock for the whole start, so a command waits until every terminal has been
        /// started, and a reload cannot stop devices that are only half started.
        /// </summary>
        private void StartConfiguredDevices()
        {
            lock (_deviceSync)
            {
            try
            {
                // Descendants finds terminal elements at any depth. A parse error or an exception
                // while starting one terminal ends the loop, so the terminals after it are not
                // started.
                List<XElement> terminals = XDocument.Parse(TerminalConfiguration)
                    .Descendants("terminal")
                    .ToList();
                AdapterLog.Info("StartConfiguredDevices parsed terminals count=" + terminals.Count);

                // Devices are only added here; if this runs while devices are still registered,
                // nothing is stopped first, which is why reloads stop all devices before calling
                // it.
                foreach (XElement terminal in terminals)
                {
                    // A missing or unparseable enabled value counts as false, so that terminal is
                    // skipped.
                    if (!ReadBool(terminal, "enabled", false))
                    {
                        AdapterLog.Info("Terminal skipped because enabled=false. text=" + ReadTerminalText(terminal));
                        continue;
                    }

                    string type = ReadText(terminal, "type");
                    AdapterLog.Info("Starting terminal text=" + ReadTerminalText(terminal) + " type=" + type);
                    if (string.Equals(type, GatAccessDeviceType, StringComparison.OrdinalIgnoreCase))
                    {
                        StartGatAccess6100F(terminal);
                    }
                    else if (string.Equals(type, GatWriter6000FDeviceType, StringComparison.OrdinalIgnoreCase))
                    {
                        StartUsbGatWriter6000F(terminal);
                    }
                    else
                    {
                        AdapterLog.Info("Terminal skipped because type is unsupported. text=" + ReadTerminalText(terminal) + " type=" + type);
                    }
                }
            }
            catch (Exception ex)
            {
                AdapterLog.Error("StartConfiguredDevices failed.", ex);
            }
            }
        }

        /// <summary>
        /// Runs only from Start; if the directory is missing at that moment, no watcher is ever
        /// created, and later file changes are not picked up.
        /// </summary>
        private void StartConfigWatcher()
        {
            try
            {
                string path = TallaTroTerminalConfigurationSource.ConfigPath;
                string dir = Path.GetDirectoryName(path);
                string file = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(file) || !Directory.Exists(dir))
                {
                    AdapterLog.Info("Config watcher not started because directory is missing. path=" + path);
                    return;
                }

                if (_configWatcher != null)
                {
                    return;
                }

                _configWatcher = new FileSystemWatcher(dir, file);
                _configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                _configWatcher.Changed += ConfigWatcher_Changed;
                // Created and Renamed also trigger the handler, so a configuration file that is
                // replaced rather than edited in place still causes a reload.
                _configWatcher.Created += ConfigWatcher_Changed;
                _configWatcher.Renamed += ConfigWatcher_Changed;
                _configWatcher.EnableRaisingEvents = true;
                AdapterLog.Info("Config watcher started. path=" + path);
            }
            catch (Exception ex)
            {
                AdapterLog.Error("Config watcher failed.", ex);
            }
        }

        private void ConfigWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            AdapterLog.Info("Config watcher change detected. changeType=" + e.ChangeType + " path=" + e.FullPath);
            // Changes arrive on several threads; one timer is made, and none after Dispose.
            lock (_deviceSync)
            {
                // A null watcher means Dispose has run, so no timer is created or restarted after
                // that.
                if (_configWatcher == null)
                {
                    return;
                }
                if (_configReloadTimer == null)
                {
                    _configReloadTimer = new Timer(_ => ReloadConfiguredDevices(), null, Timeout.Infinite, Timeout.Infinite);
                }
                // Each event resets the delay to 750 ms, so the reload runs 750 ms after the last
                // change in a burst.
                _configReloadTimer.Change(750, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread. The lock is released between stopping and starting, so a command
        /// arriving in that gap finds no managed device.
        /// </summary>
        private void ReloadConfiguredDevices()
        {
            AdapterLog.Info("ReloadConfiguredDevices started.");
            lock (_deviceSync)
            {
                StopManagedDevicesCore();
            }
            StartConfiguredDevices();
            AdapterLog.Info("ReloadConfiguredDevices finished.");
        }

        private void StopManagedDevices()
        {
            lock (_deviceSync)
            {
                StopManagedDevicesCore();
            }
        }

        /// <summary>
        /// Callers must hold _deviceSync. The loop goes over a copy of the list, and a failure
        /// while stopping one device is logged and does not stop the loop, so the list is cleared
        /// even when some devices fail to stop.
        /// </summary>
        private void StopManagedDevicesCore()
        {
            foreach (IDeviceInformation device in _managedDevices.ToArray())
            {
                try
                {
                    AdapterLog.Info("Stopping managed device. " + GantnerAdapterEventPublisher.DescribeDevice(device));
                    if (device.DeviceType == ManagedDeviceType.GATWriter6000F)
                    {
                        AccessEngine.CardReaderCommandsSection.CloseDevice(device);
                    }
                    else if (device.DeviceType == ManagedDeviceType.GATAccess)
                    {
                        AccessEngine.FunlineCommandsSection.Stop(device);
                    }
                    // The device is deregistered from the engine for every type, after the
                    // type-specific close or stop.
                    AccessEngine.RemoveManagedDevice(device);
                }
                catch (Exception ex)
                {
                    AdapterLog.Error("Stopping managed device failed. " + GantnerAdapterEventPublisher.DescribeDevice(device), ex);
                }
            }
            _managedDevices.Clear();
        }

        private void StartGatAccess6100F(XElement terminal)
        {
            string remoteLocation = ReadText(terminal, "remoteLocation");
            // A terminal without a remote location is skipped without creating a device.
            if (string.IsNullOrWhiteSpace(remoteLocation))
            {
                AdapterLog.Info("GAT Access skipped because remoteLocation is empty. text=" + ReadTerminalText(terminal));
                return;
            }

            // A missing or non-numeric port falls back to the default constant; numeric values are
            // passed on without range checks.
            int tcpPort = ReadInt(terminal, "tcpPort", DefaultGatAccessTcpPort);
            // The cast keeps only the low byte, so values outside 0 to 255 wrap; for example 256
            // becomes 0, and a missing value gives 255.
            byte address = (byte)ReadInt(terminal, "address", 255);
            bool isOnline = ReadBool(terminal, "isOnline", true);
            AdapterLog.Info(
                "Creating GAT Access. remoteLocation=" + remoteLocation +
                " tcpPort=" + tcpPort +
                " address=" + address +
                " isOnline=" + isOnline);

            IDeviceInformation device = AccessEngine.CreateFunlineDevice(
                ManagedDeviceType.GATAccess,
                ClientName,
                remoteLocation,
                tcpPort,
                address,
                isOnline);

            bool added = AccessEngine.AddManagedDevice(AdapterId, device, "GAT-Access6100F");
            AdapterLog.Info("AddManagedDevice GAT Access result=" + added + " device=" + GantnerAdapterEventPublisher.DescribeDevice(device));
            if (added)
            {
                // The device joins the list before Start is called, so it is still stopped and
                // deregistered later even if Start throws.
                _managedDevices.Add(device);
                AccessEngine.FunlineCommandsSection.Start(device);
                AdapterLog.Info("FunlineCommandsSection.Start called for GAT Access. device=" + GantnerAdapterEventPublisher.DescribeDevice(device));
            }
        }

        private void StartUsbGatWriter6000F(XElement terminal)
        {
            string serialNumber = ReadText(terminal, "serialNumber");
            bool autoScan = ReadBool(terminal, "autoScan", true);
            AdapterLog.Info("Creating USB GAT Writer. serialNumber=" + serialNumber + " autoScan=" + autoScan);

            // The serial number may be empty; the configuration's own description says that is for
            // the case where exactly one writer is connected.
            IDeviceInformation device = AccessEngine.CreateCardReaderDevice(
                ManagedDeviceType.GATWriter6000F,
                ClientName,
                0,
                serialNumber,
                autoScan,
                "",
                4);

            bool added = AccessEngine.AddManagedDevice(AdapterId, device, "USB GAT-Writer 6000F");
            AdapterLog.Info("AddManagedDevice USB GAT Writer result=" + added + " device=" + GantnerAdapterEventPublisher.DescribeDevice(device));
            if (added)
            {
                _managedDevices.Add(device);
                // The result of OpenDevice is only logged; the device stays in the list and can
                // receive commands even if opening failed.
                bool opened = AccessEngine.CardReaderCommandsSection.OpenDevice(device);
                AdapterLog.Info("CardReaderCommandsSection.OpenDevice USB GAT Writer result=" + opened + " device=" + GantnerAdapterEventPublisher.DescribeDevice(device));
                device.CardReaderPropertiesSection.AutoScanEnabled = autoScan;
                AdapterLog.Info("USB GAT Writer AutoScanEnabled set to " + autoScan);
            }
        }

        /// <summary>
        /// Matches the first child by local name without regard to case and trims its text; a
        /// missing element gives an empty string, which makes ReadInt and ReadBool use their
        /// fallbacks.
        /// </summary>
        private static string ReadText(XElement terminal, string name)
        {
            XElement element = terminal.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
            return element == null ? string.Empty : element.Value.Trim();
        }

        private static int ReadInt(XElement terminal, string name, int fallback)
        {
            int value;
            return int.TryParse(ReadText(terminal, name), out value) ? value : fallback;
        }

        private static bool ReadBool(XElement terminal, string name, bool fallback)
        {
            bool value;
            // bool.TryParse accepts "true" and "false" in any case; other values, such as "1" or
            // "yes", give the fallback.
            return bool.TryParse(ReadText(terminal, name), out value) ? value : fallback;
        }

        /// <summary>
        /// Reads the TEXT attribute of the terminal element and returns an empty string if it is
        /// missing; this label is used only in log messages.
        /// </summary>
        private static string ReadTerminalText(XElement terminal)
        {
            XAttribute text = terminal.Attribute("TEXT");
            return text != null ? text.Value : "";
        }
    }
}
