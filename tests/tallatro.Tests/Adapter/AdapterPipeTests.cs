/*
 * Tests the adapter's pipes and its reaction to config.json, all in this process through
 * AdapterHost. They cover the terminals built from the file and their reload after a rewrite, card
 * events published on the events pipe, and JSON commands answered on the commands pipe. Each test
 * starts its own engine and disposes it at the end.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GAT.Comms.AccessEngine.Data;
using Xunit;

namespace tallatro.Tests.Adapter;

public class AdapterPipeTests
{
    [Fact]
    public void Host_starts_the_adapter_which_starts_the_terminals_of_config_json_and_reloads_on_change()
    {
        using var engine = AdapterHost.Start(new StringWriter(), AdapterHost.AccessDevice, AdapterHost.WriterDevice);

        var access = engine.Terminals.Single(t => t.DeviceType == ManagedDeviceType.GATAccess);
        // The access device's IpAddress and Port parameters end up as the terminal's remote
        // location and TCP port.
        Assert.Equal(("127.0.0.1", 9100), (access.FunlineDeviceExtension!.RemoteLocation, access.FunlineDeviceExtension.TcpPort));
        Assert.Equal("SN1", engine.Terminals.Single(t => t.DeviceType == ManagedDeviceType.GATWriter6000F).DeviceSerialNumber);

        AdapterHost.WriteConfig(AdapterHost.WriterDevice);
        // After the rewrite that keeps only the writer, the access terminal must be gone and the
        // writer must still be connected.
        AdapterHost.WaitFor(() => engine.Terminals.Count == 1 && engine.Terminals[0].DeviceType == ManagedDeviceType.GATWriter6000F && engine.Terminals[0].IsConnected);

        // The last Gantner device removed: its terminal stops too.
        AdapterHost.WriteConfig("""{"id":"pc","type":"PCSC","name":"Leser","parameters":{"ReaderName":"R"}}""");
        AdapterHost.WaitFor(() => engine.Terminals.Count == 0);
    }

    [Fact]
    public void A_writer_publishes_a_card_lying_on_it_once_until_it_is_removed()
    {
        using var listener = new AdapterEventsListener();
        using var engine = AdapterHost.Start(new StringWriter(), AdapterHost.WriterDevice,
            """{"id":"w2","type":"GANTNER_DIRECT_CONNECT","name":"Kasse","parameters":{"GantnerDeviceType":"GATWriter6000F","SerialNumber":"SN2"}}""");

        // A second writer holding its own card neither republishes nor hides the first writer's card.
        foreach (var line in new[] { "card SN1 AA01", "card SN2 CC03", "card SN1 AA01", "remove SN2", "card SN1 AA01", "remove SN1", "card SN1 AA01", "card SN1 BB02" })
            engine.Execute(line);

        AdapterHost.WaitFor(() => listener.Messages.Any(m => m.Contains("\"Uid\":\"BB02\"")));
        // Trace: AA01 and CC03 are published when first placed. The repeated AA01 is not published
        // while the card still lies there, and not after SN2's removal either. After remove SN1,
        // AA01 counts as new, and BB02 replacing it is published too.
        Assert.Equal(["AA01", "CC03", "AA01", "BB02"], listener.Messages.Select(m => JsonDocument.Parse(m).RootElement.GetProperty("Uid").GetString()));
    }

    [Fact]
    public void A_writer_is_found_by_serial_number_takes_a_red_LED_and_beep_and_refuses_openDoor()
    {
        var output = new StringWriter();
        using var engine = AdapterHost.Start(output, AdapterHost.WriterDevice);

        // getStatus finds the writer by its SerialNumber alone, with no device type given.
        var status = Send("""{"Command":"getStatus","SerialNumber":"SN1"}""");
        Assert.True(status.GetProperty("Success").GetBoolean());
        Assert.True(status.GetProperty("Connected").GetBoolean());
        Assert.Equal("SN1", status.GetProperty("SerialNumber").GetString());

        Assert.True(Send("""{"Command":"controlLedBuzzer","DeviceType":"GATWriter6000F","LedOn":true,"LedColor":"Red","BuzzerOn":true,"DurationMs":500}""").GetProperty("Success").GetBoolean());
        // The LED and buzzer actions show up only as lines in the engine's output, which is why
        // the test keeps its own writer.
        Assert.Contains("red LED on for 500 ms", output.ToString());
        Assert.Contains("beep for 500 ms", output.ToString());

        // openDoor on the writer still gets an answer, with Success false, rather than a broken
        // pipe.
        Assert.False(Send("""{"Command":"openDoor","SerialNumber":"SN1"}""").GetProperty("Success").GetBoolean());
    }

    // The service's side of tallatro-gantner-adapter-commands: one line out, the answer until the adapter closes.
    private static JsonElement Send(string command)
    {
        using var pipe = new NamedPipeClientStream(".", "tallatro-gantner-adapter-commands", PipeDirection.InOut);
        pipe.Connect(2000);
        // The newline ends the command line; the adapter answers and closes, so ReadToEnd returns
        // exactly one JSON document.
        var bytes = Encoding.UTF8.GetBytes(command + "\n");
        pipe.Write(bytes);
        pipe.Flush();
        using var reader = new StreamReader(pipe);
        return JsonDocument.Parse(reader.ReadToEnd()).RootElement;
    }
}
