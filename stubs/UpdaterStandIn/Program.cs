// Stand-in for the updater program that serves the pipe tallatro-updater to the app's UpdateSettings
// control (methods info, save, check, install; JSON-RPC 2.0, one request per connection).
//
// Start: dotnet run --project stubs/UpdaterStandIn -- <releases-folder> [installed-version]
// - releases-folder: the tester puts one file or folder per release in it, named by its version
//   (e.g. "1.4.2"); "check" offers the highest one above the installed version.
// - installed-version (e.g. 1.0.0): sets the installed version at start; without it the one in the
//   state file is kept (1.0.0 if there is none).
// The state file updater-state.json beside the program keeps the installed version and the saved
// policy across starts.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace UpdaterStandIn;

public static class Program
{
    public const string PipeName = "tallatro-updater";
    public static readonly string StateFile = Path.Combine(AppContext.BaseDirectory, "updater-state.json");

    // Web defaults give camelCase replies and read the control's PascalCase policy keys.
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.WriteLine($"Updater-Stand-in wartet auf Pipe {PipeName} (Strg+C beendet).");
        await RunAsync(args, stop.Token);
    }

    /// <summary>Serves the pipe until <paramref name="cancellationToken"/> is cancelled.</summary>
    public static async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        if (args.Length < 1)
            throw new ArgumentException("Aufruf: UpdaterStandIn <Update-Ordner> [installierte Version]");
        var updater = new Updater(Path.GetFullPath(args[0]), args.Length > 1 ? args[1] : null);
        while (!cancellationToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(cancellationToken); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            // The app polls info every 3 s while an action may be running, so connections are
            // served side by side.
            _ = Task.Run(() => ServeAsync(pipe, updater));
        }
    }

    static async Task ServeAsync(NamedPipeServerStream pipe, Updater updater)
    {
        await using (pipe)
        {
            try
            {
                var request = await ReadRequestAsync(pipe);
                if (request is null) return;
                var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
                try { reply["result"] = JsonSerializer.SerializeToNode(updater.Handle(request), Json); }
                catch (RpcException ex) { reply["error"] = new JsonObject { ["code"] = ex.Code, ["message"] = ex.Message }; }
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                await pipe.WriteAsync(bytes);
                await pipe.FlushAsync();
                // The client reads until the pipe closes; on Windows closing before it has read
                // would drop the reply.
                if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// The client sends the request without delimiter and keeps the pipe open, so the request ends
    /// where the bytes read so far form complete JSON.
    /// </summary>
    static async Task<JsonNode?> ReadRequestAsync(Stream pipe)
    {
        var received = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await pipe.ReadAsync(buffer)) > 0)
        {
            received.Write(buffer, 0, read);
            try { return JsonNode.Parse(received.ToArray()); }
            catch (JsonException) { }
        }
        return null;
    }
}

sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

// Shapes as UpdateSettings reads them.
sealed record Policy(bool AutomaticChecks, int IntervalHours, bool AutomaticDownload, bool Paused, string Mode, string Time);
sealed record Release(string Version);
sealed record State(string Status, bool Ready, Release? Release, DateTimeOffset? LastCheck, bool Error);
sealed record Info(string InstalledVersion, Policy Policy, State State, bool IsBusy);
sealed record StoredState(string InstalledVersion, Policy Policy);

sealed class Updater
{
    static readonly string[] Modes = ["automatic", "time", "manual"];
    readonly string releasesFolder;
    readonly object gate = new();
    StoredState stored;
    State state = new("Noch nicht nach Updates gesucht.", false, null, null, false);
    volatile bool busy;

    public Updater(string releasesFolder, string? installedVersion)
    {
        this.releasesFolder = releasesFolder;
        stored = File.Exists(Program.StateFile)
            ? JsonSerializer.Deserialize<StoredState>(File.ReadAllText(Program.StateFile))!
            : new("1.0.0", new(true, 6, true, false, "automatic", "03:00"));
        if (installedVersion is not null) stored = stored with { InstalledVersion = installedVersion };
        // Fails at start rather than at the first check when the given version is not one.
        Version.Parse(stored.InstalledVersion);
        Store();
    }

    public Info Handle(JsonNode request)
    {
        var method = request["method"]?.GetValue<string>();
        // info reads without the lock, so a poll during an install sees IsBusy.
        if (method == "info") return Snapshot();
        lock (gate)
        {
            switch (method)
            {
                case "save": Save(request["params"]?["policy"]); break;
                case "check": Check(); break;
                case "install": Install(); break;
                default: throw new RpcException(-32601, $"Unbekannte Methode: {method}");
            }
            return Snapshot();
        }
    }

    Info Snapshot() => new(stored.InstalledVersion, stored.Policy, state, busy);

    void Save(JsonNode? node)
    {
        var policy = node?.Deserialize<Policy>(Program.Json);
        // The control selects the mode by exact tag and parses the time, so other values would
        // break its next display.
        if (policy is null || !Modes.Contains(policy.Mode) || !TimeSpan.TryParse(policy.Time, System.Globalization.CultureInfo.InvariantCulture, out _))
            throw new RpcException(-32602, "Ungültige Update-Einstellung.");
        stored = stored with { Policy = policy };
        Store();
    }

    void Check()
    {
        if (!Directory.Exists(releasesFolder))
        {
            state = new($"Update-Ordner nicht gefunden: {releasesFolder}", false, null, DateTimeOffset.UtcNow, true);
            return;
        }
        var installed = Version.Parse(stored.InstalledVersion);
        var newest = Directory.EnumerateFileSystemEntries(releasesFolder)
            .Select(ParseRelease).OfType<Version>().Where(v => v > installed).Max();
        state = newest is null
            ? new("aktuell", false, null, DateTimeOffset.UtcNow, false)
            : new($"Version {newest.ToString(3)} ist bereit zur Installation.", true, new(newest.ToString(3)), DateTimeOffset.UtcNow, false);
    }

    // Only canonical three-part names count, as the control accepts no other install target.
    static Version? ParseRelease(string path) =>
        Version.TryParse(Path.GetFileName(path), out var v) && v.Build >= 0 && v.Revision < 0
            && v.ToString() == Path.GetFileName(path) ? v : null;

    void Install()
    {
        if (!state.Ready || state.Release is null)
        {
            state = state with { Status = "Kein Update bereit. Bitte zuerst nach Updates suchen.", Error = true };
            return;
        }
        var version = state.Release.Version;
        busy = true;
        try
        {
            if (!Path.Exists(Path.Combine(releasesFolder, version)))
            {
                state = state with { Status = $"Version {version} ist im Update-Ordner nicht mehr vorhanden.", Ready = false, Error = true };
                return;
            }
            stored = stored with { InstalledVersion = version };
            Store();
            state = state with { Status = $"Version {version} wurde installiert.", Ready = false, Error = false };
        }
        finally { busy = false; }
    }

    void Store() => File.WriteAllText(Program.StateFile, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
}
