// Stand-in for FEIG readers at a front desk: a console where the tester sets up readers and presents
// transponders. Start: dotnet run --project stubs/FeigReaderSim -- [--net IP:PORT[:TYPE]]... [--usb N[:TYPE]]...
using FeigReaderSim;

const string Help = """
    net IP:PORT [TYPE]   a network reader listening there (loopback), e.g. net 127.0.0.1:10001 CPR50_XX
    usb N [TYPE]         plug in a USB reader with scan index N, e.g. usb 0 CPR30pro
    unplug READER        take a reader away (READER is IP:PORT or usbN)
    present READER UID   hold a transponder (hex UID) into the reader's field
    remove READER [UID]  take that transponder (or all) out of the field
    list                 readers and what is in their fields
    quit
    """;

using var simulator = new ReaderSimulator();

void Run(string[] words)
{
    var reader = words.Length > 1 ? simulator.Find(words[1]) : null;
    switch (words[0])
    {
        case "net" when words.Length >= 2:
            var at = words[1].LastIndexOf(':');
            Watch(simulator.AddNetworkReader(words[1][..at], int.Parse(words[1][(at + 1)..]), words.Length > 2 ? words[2] : "CPR50_XX"));
            break;
        case "usb" when words.Length >= 2:
            Watch(simulator.AddUsbReader(uint.Parse(words[1]), words.Length > 2 ? words[2] : "CPR30pro"));
            break;
        case "unplug" when words.Length == 2:
            Console.WriteLine(simulator.Unplug(words[1]) ? $"{words[1]} unplugged" : $"no reader {words[1]}");
            break;
        case "present" when reader != null && words.Length == 3 && Convert.FromHexString(words[2]).Length > 0:
            reader.Present(words[2]);
            break;
        case "remove" when reader != null:
            if (words.Length > 2) reader.Remove(words[2]); else reader.RemoveAll();
            break;
        case "list":
            foreach (var r in simulator.Readers)
                Console.WriteLine($"{r.Name} {r.ReaderType} {r.SerialNumber}: {string.Join(' ', r.Field)}");
            break;
        default:
            Console.WriteLine(Help);
            break;
    }
}

void Watch(SimulatedReader reader)
{
    reader.ActionPerformed += (r, action) => Console.WriteLine($"[{r.Name}] {action}");
    Console.WriteLine($"{reader.Name} ready ({reader.ReaderType}, serial {reader.SerialNumber})");
}

for (var i = 0; i + 1 < args.Length; i += 2)
{
    var p = args[i + 1].Split(':');
    Run(args[i] == "--net" ? ["net", $"{p[0]}:{p[1]}", .. p.Skip(2)] : ["usb", .. p]);
}

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    try
    {
        Run(words);
    }
    catch (Exception e) when (e is FormatException or System.Net.Sockets.SocketException or ArgumentException)
    {
        Console.WriteLine(e.Message);
    }
}
