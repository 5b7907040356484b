using System.Text;
using System.Text.Json;
using tallatro_service.Models;

namespace tallatro_service.Services;

/// <summary>
/// Owns config.json. Every change is written at once, because the app's support page and the
/// Gantner adapter read the file directly.
/// </summary>
public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    // The adapter's DataContractJsonSerializer fails on a byte order mark.
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private readonly object _lock = new();

    public ConfigStore()
    {
        Directory.CreateDirectory(ServicePaths.BaseDir);
        Current = File.Exists(ServicePaths.ConfigFile)
            ? JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(ServicePaths.ConfigFile)) ?? new ServiceConfig()
            : new ServiceConfig();
    }

    /// <summary>
    /// Replaced as a whole on every change, so a reader holding an older instance (such as
    /// HeartbeatService) never sees a half-applied change.
    /// </summary>
    public ServiceConfig Current { get; private set; }

    public ServiceConfig Update(Action<ServiceConfig> change)
    {
        lock (_lock)
        {
            var copy = JsonSerializer.Deserialize<ServiceConfig>(JsonSerializer.Serialize(Current))!;
            change(copy);
            File.WriteAllText(ServicePaths.ConfigFile, JsonSerializer.Serialize(copy, JsonOptions), Utf8NoBom);
            Current = copy;
            return copy;
        }
    }
}
