/*
 * Checks how the adapter builds its terminal XML from the config.json it shares with the service.
 * Each test writes the file first and only then creates an obmeNex, which reads it.
 */
using System.Xml.Linq;
using Xunit;

namespace tallatro.Tests.Adapter;

public class TerminalConfigurationTests
{
    [Fact]
    public void TerminalConfiguration_is_built_from_the_services_config_json()
    {
        // This is the same machine-wide file that AdapterHost.ConfigPath names, so tests writing
        // it overwrite one another's devices.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorvoRo", "tallatro-service", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """
            {"devices":[
              {"id":"pc","type":"PCSC","name":"Leser","parameters":{"ReaderName":"R"}},
              {"id":"a","type":"GANTNER_DIRECT_CONNECT","name":"Eingang","parameters":{"GantnerDeviceType":"GATAccess","IpAddress":"127.0.0.1","Port":"9100"}},
              {"id":"w","type":"GANTNER_DIRECT_CONNECT","name":"Theke","parameters":{"GantnerDeviceType":"GATWriter6000F","SerialNumber":"SN1"}}]}
            """);

        using var adapter = new obmeNex.obmeNex();
        var terminals = XElement.Parse(adapter.TerminalConfiguration).Elements("terminal").ToList();

        // The PCSC device is left out, and the remaining two keep the order they have in the file.
        Assert.Equal(2, terminals.Count);
        Assert.Equal("127.0.0.1", terminals[0].Element("remoteLocation")!.Value);
        Assert.Equal("9100", terminals[0].Element("tcpPort")!.Value);
        Assert.Equal("GATWriter6000F", terminals[1].Element("type")!.Value);
        Assert.Equal("SN1", terminals[1].Element("serialNumber")!.Value);
    }

    [Fact]
    public void A_configuration_the_host_sets_is_offered_back_while_config_json_has_no_Gantner_device()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorvoRo", "tallatro-service", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """{"devices":[{"id":"pc","type":"PCSC","name":"Leser","parameters":{"ReaderName":"R"}}]}""");
        const string xml = "<terminals><terminal><type>GATAccess</type><remoteLocation>127.0.0.1</remoteLocation></terminal></terminals>";

        using var adapter = new obmeNex.obmeNex();
        // With no adapter device in config.json, the XML the host sets is kept and offered back
        // unchanged, down to the exact string.
        Assert.True(adapter.UpdateTerminalConfiguration(xml).Success);

        Assert.Equal(xml, adapter.TerminalConfiguration);
    }
}
