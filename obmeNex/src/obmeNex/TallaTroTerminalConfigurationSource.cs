/*
 * Reads the service's JSON config with DataContractJsonSerializer and keeps the devices whose type
 * is the direct-connect provider. It maps each kept device to a terminal element, either an access
 * layout or a writer layout, chosen by the device's GantnerDeviceType parameter. The terminals are
 * wrapped in one group root and returned as XML text. Parameter values pass through Read, ReadInt
 * and ReadBool, which trim them and fall back to defaults for absent, blank or unparsable entries,
 * so a sparse device entry still gives a complete terminal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;

namespace obmeNex
{
    /// <summary>
    /// Builds the terminal XML from the service's config.json. It returns an empty string when the
    /// file is missing or has no matching devices, and null when it fails to read.
    /// </summary>
    internal static class TallaTroTerminalConfigurationSource
    {
        private const string GantnerProviderType = "GANTNER_DIRECT_CONNECT";
        private const string GatAccessDeviceType = "GATAccess";
        private const string GatWriter6000FDeviceType = "GATWriter6000F";
        private const int DefaultGatAccessTcpPort = 8193;

        public static string ConfigPath
        {
            get
            {
                string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(commonApplicationData, "dorvoRo", "tallatro-service", "config.json");
            }
        }

        public static string TryBuildFromServiceConfig()
        {
            try
            {
                string path = ConfigPath;
                if (!File.Exists(path))
                {
                    AdapterLog.Info("Service config not found. path=" + path);
                    return string.Empty;
                }

                ServiceConfigDto config;
                using (FileStream stream = File.OpenRead(path))
                {
                    AdapterLog.Info("Reading service config. path=" + path);
                    // The simple dictionary format lets "parameters" be a plain JSON object of
                    // name/value pairs instead of a list of Key/Value entries.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(
                        typeof(ServiceConfigDto),
                        new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    // The as cast leaves config null if the result is not a ServiceConfigDto, and
                    // the next step treats that as no devices.
                    config = serializer.ReadObject(stream) as ServiceConfigDto;
                }

                List<DeviceConfigDto> devices = config == null || config.Devices == null
                    ? new List<DeviceConfigDto>()
                    : config.Devices;
                // Terminal ids count only the matching devices, by position. With devices [other,
                // provider, provider], the two terminals get ids 1 and 2. The type comparison
                // ignores case, and a null type never matches.
                List<XElement> terminals = devices
                    .Where(device => string.Equals(device.Type, GantnerProviderType, StringComparison.OrdinalIgnoreCase))
                    .Select((device, index) => CreateTerminal(device, index + 1))
                    .Where(terminal => terminal != null)
                    .ToList();
                if (terminals.Count == 0)
                {
                    AdapterLog.Info("Service config contains no Gantner Direct.Connect devices.");
                    return string.Empty;
                }

                XElement root = new XElement("terminals",
                    new XAttribute("ID", "1"),
                    new XAttribute("TYPE", "GROUP"),
                    new XAttribute("TEXT", "dorvoRo terminals"),
                    new XAttribute("HELPID", "0"),
                    terminals);

                AdapterLog.Info("Built Direct.Connect terminal configuration from service config. terminals=" + terminals.Count);
                return root.ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception ex)
            {
                AdapterLog.Error("Service config read failed.", ex);
                return null;
            }
        }

        private static XElement CreateTerminal(DeviceConfigDto device, int terminalId)
        {
            // The copy into a case-insensitive dictionary lets "tcpport" or "TCPPORT" match. A
            // null parameters object gives an empty map, so every value falls back. If two keys
            // differ only in case, the copy throws and the whole build returns null.
            Dictionary<string, string> parameters = new Dictionary<string, string>(device.Parameters ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // A missing or blank type is treated as GATAccess.
            string deviceType = Read(parameters, "GantnerDeviceType", GatAccessDeviceType);
            AdapterLog.Info("Mapping service device to terminal. id=" + device.Id + " name=" + device.Name + " type=" + deviceType);
            // Only GATWriter6000F, in any case, selects the writer layout. Any other text, an
            // unknown type included, becomes an access terminal that carries that text in its type
            // field.
            if (string.Equals(deviceType, GatWriter6000FDeviceType, StringComparison.OrdinalIgnoreCase))
            {
                return CreateWriterTerminal(device, parameters, terminalId);
            }

            return CreateAccessTerminal(device, parameters, deviceType, terminalId);
        }

        private static XElement CreateAccessTerminal(DeviceConfigDto device, Dictionary<string, string> parameters, string deviceType, int terminalId)
        {
            // RemoteLocation takes precedence and IpAddress is the fallback. With neither present,
            // the location is empty.
            string remoteLocation = Read(parameters, "RemoteLocation", Read(parameters, "IpAddress", string.Empty));
            // The port is nested the same way: TcpPort, then Port, then 8193. A value such as
            // "abc" under TcpPort falls through to Port.
            int tcpPort = ReadInt(parameters, "TcpPort", ReadInt(parameters, "Port", DefaultGatAccessTcpPort));
            int address = ReadInt(parameters, "Address", 255);
            bool isOnline = ReadBool(parameters, "IsOnline", true);

            // A blank device name gets a default caption. The type field is read-only, and its
            // values list gives the two types separated by #.
            return Terminal(
                terminalId,
                string.IsNullOrWhiteSpace(device.Name) ? "GAT-Access6100F" : device.Name,
                Field(1, "enabled", "BOOLEAN", "true"),
                Field(2, "type", "TEXT", deviceType, "GATAccess#GATWriter6000F", readOnly: true),
                Field(3, "remoteLocation", "TEXT", remoteLocation),
                Field(4, "tcpPort", "INTEGER", tcpPort.ToString()),
                Field(5, "address", "INTEGER", address.ToString()),
                Field(6, "isOnline", "BOOLEAN", isOnline ? "true" : "false"));
        }

        private static XElement CreateWriterTerminal(DeviceConfigDto device, Dictionary<string, string> parameters, int terminalId)
        {
            // A writer terminal has no network fields. Its serial number defaults to empty and
            // auto-scan defaults to true.
            string serialNumber = Read(parameters, "SerialNumber", string.Empty);
            bool autoScan = ReadBool(parameters, "AutoScan", true);

            return Terminal(
                terminalId,
                string.IsNullOrWhiteSpace(device.Name) ? "USB GAT-Writer 6000F" : device.Name,
                Field(1, "enabled", "BOOLEAN", "true"),
                Field(2, "type", "TEXT", GatWriter6000FDeviceType, "GATAccess#GATWriter6000F", readOnly: true),
                Field(3, "serialNumber", "TEXT", serialNumber),
                Field(4, "autoScan", "BOOLEAN", autoScan ? "true" : "false"));
        }

        private static XElement Terminal(int id, string text, params XElement[] fields)
        {
            return new XElement("terminal",
                new XAttribute("ID", id.ToString()),
                new XAttribute("TYPE", "GROUP"),
                new XAttribute("TEXT", text),
                new XAttribute("HELPID", "0"),
                new XAttribute("ALLOWEDIT", "true"),
                fields);
        }

        /// <summary>
        /// The element is named after the field, and its text content is the value, with null
        /// written as empty. MINVALUE and MAXVALUE are always present but empty.
        /// </summary>
        private static XElement Field(int id, string name, string dataType, string value, string valuesList = "", bool readOnly = false)
        {
            XElement field = new XElement(name,
                new XAttribute("ID", id.ToString()),
                new XAttribute("TYPE", "FIELD"),
                new XAttribute("TEXT", name),
                new XAttribute("DATATYPE", dataType),
                new XAttribute("DESCRIPTION", name),
                new XAttribute("MINVALUE", ""),
                new XAttribute("MAXVALUE", ""),
                new XAttribute("VALUESLIST", valuesList),
                new XAttribute("HELPID", "0"),
                value ?? string.Empty);
            // READONLY is added only when requested, so editable fields have no such attribute at
            // all.
            if (readOnly)
            {
                field.SetAttributeValue("READONLY", "true");
            }
            return field;
        }

        private static string Read(Dictionary<string, string> parameters, string key, string fallback)
        {
            string value;
            // A whitespace-only value counts as absent, and a value that is kept is trimmed, so "
            // 10 " reads as "10".
            return parameters.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;
        }

        private static int ReadInt(Dictionary<string, string> parameters, string key, int fallback)
        {
            int value;
            // The empty fallback makes a missing key fail TryParse, so one fallback path covers
            // missing, blank and non-numeric values.
            return int.TryParse(Read(parameters, key, string.Empty), out value) ? value : fallback;
        }

        private static bool ReadBool(Dictionary<string, string> parameters, string key, bool fallback)
        {
            bool value;
            // bool.TryParse accepts "true" and "false" in any case, so "TRUE" works, but "yes" or
            // "1" gives the fallback.
            return bool.TryParse(Read(parameters, key, string.Empty), out value) ? value : fallback;
        }
    }

    /// <summary>
    /// JSON contract for config.json. Only the devices array is read, and other top-level members
    /// are ignored.
    /// </summary>
    [DataContract]
    internal sealed class ServiceConfigDto
    {
        [DataMember(Name = "devices")]
        public List<DeviceConfigDto> Devices { get; set; }
    }

    [DataContract]
    internal sealed class DeviceConfigDto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "parameters")]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
