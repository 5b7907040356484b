// Stand-in for the Gantner Direct.Connect access engine's program: loads obmeNex and lets the tester present cards on stdin.
using DirectConnectHost;

var adapterPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(AppContext.BaseDirectory, "obmeNex.dll");
using var engine = new DirectConnectEngine(TextWriter.Synchronized(Console.Out));
engine.LoadAdapter(adapterPath);
engine.Execute("help");
string? line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    engine.Execute(line);
