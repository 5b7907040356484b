// Stand-in for the m1member backend's connect API (registration, token, heartbeat, reads) that tallatro-service calls.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace M1MemberStandIn;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Arguments: --port N (default 5080), --codes CODE1,CODE2 (registration codes it accepts),
    /// --uids UID1,UID2 (cards it lets in), --store FILE (issued credentials survive a restart).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        static HashSet<string> List(string value) =>
            new(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.OrdinalIgnoreCase);

        var port = int.Parse(Arg("--port", "5080"));
        var codes = List(Arg("--codes", ""));
        var knownUids = List(Arg("--uids", ""));
        var store = Arg("--store", "");

        // clientId -> clientSecret. Kept in the store file, because the real backend keeps its
        // clients across restarts and a workstation's coupling must outlive an outage.
        var clients = new ConcurrentDictionary<string, string>(
            store != "" && File.Exists(store)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(store))!
                : new Dictionary<string, string>());
        // Tokens live in memory only, so a restart invalidates them as a real session store would.
        var tokens = new ConcurrentDictionary<string, (string ClientId, DateTime ExpiresUtc)>();
        var storeLock = new object();

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // Only its own lines about registrations, heartbeats and reads are of interest on the console.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        string? ClientOf(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            return tokens.TryGetValue(header[7..], out var t) && t.ExpiresUtc > DateTime.UtcNow && clients.ContainsKey(t.ClientId)
                ? t.ClientId : null;
        }

        app.MapPost("/api/v1/connect/register", (JsonElement body) =>
        {
            var code = body.TryGetProperty("registrationCode", out var c) ? c.GetString() : null;
            if (code is null || !codes.Contains(code)) return Results.NotFound(new { error = "unknown registration code" });

            var clientId = "client-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            clients[clientId] = secret;
            if (store != "")
            {
                lock (storeLock) File.WriteAllText(store, JsonSerializer.Serialize(clients));
            }
            Console.WriteLine($"registered {clientId} with code {code}");
            return Results.Ok(new { clientId, clientSecret = secret });
        });

        app.MapPost("/api/v1/connect/token", (JsonElement body) =>
        {
            var id = body.TryGetProperty("clientId", out var i) ? i.GetString() : null;
            var secret = body.TryGetProperty("clientSecret", out var s) ? s.GetString() : null;
            if (id is null || secret is null || !clients.TryGetValue(id, out var known) || known != secret)
                return Results.Unauthorized();

            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            tokens[token] = (id, DateTime.UtcNow.AddMinutes(15));
            return Results.Ok(new { accessToken = token, expiresIn = 900 });
        });

        app.MapPost("/api/v1/connect/heartbeat", (HttpRequest request, JsonElement body) =>
        {
            var client = ClientOf(request);
            if (client is null) return Results.Unauthorized();
            Console.WriteLine($"heartbeat from {client}: {body.GetRawText()}");
            return Results.Ok();
        });

        // One read from a workstation: the card decides, and an accepted card opens the door of
        // the device that read it.
        app.MapPost("/api/v1/connect/reads", (HttpRequest request, JsonElement body) =>
        {
            var client = ClientOf(request);
            if (client is null) return Results.Unauthorized();
            string? uid = body.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object
                && p.TryGetProperty("uid", out var u) ? u.GetString() : null;
            var deviceId = body.TryGetProperty("deviceId", out var d) ? d.GetString() : null;
            if (string.IsNullOrEmpty(uid) || deviceId is null) return Results.BadRequest(new { error = "uid and deviceId required" });

            var accepted = knownUids.Contains(uid);
            Console.WriteLine($"read {uid} on {deviceId} from {client}: {(accepted ? "accepted" : "denied")}");
            return Results.Ok(accepted
                ? new { result = "accepted", commands = new object[] { new { type = "openDoor", deviceId, durationMs = 1500 } } }
                : new { result = "denied", commands = Array.Empty<object>() });
        });

        return app;
    }
}
