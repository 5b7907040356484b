/*
 * Builds the whole service as one generic host. It reads the stored configuration before the
 * builder exists, so the logging level, log folder and file limits come from it. It then registers
 * the host as a Windows service, adds the shared singletons and starts two hosted services; Main
 * blocks in Run until the host stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using tallatro_service.Services;

namespace tallatro_service;

public static class Program
{
    public static void Main(string[] args)
    {
        CreateHost(args).Run();
    }

    /// <summary>
    /// The whole service as one host; tests start the same host in-process.
    /// </summary>
    public static IHost CreateHost(string[] args)
    {
        // ConfigStore is created outside DI so logging can be set up from it. The same instance is
        // registered below, so every consumer shares it.
        var config = new ConfigStore();
        var logging = config.Current.Logging;
        // An empty or whitespace LogPath falls back to ServicePaths.LogDir.
        var logDir = string.IsNullOrWhiteSpace(logging.LogPath) ? ServicePaths.LogDir : logging.LogPath;

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "tallatro-service");
        // The parse ignores case, so "debug" gives Debug; a null or unknown name gives
        // Information.
        var level = Enum.TryParse<LogLevel>(logging.Level, true, out var parsed) ? parsed : LogLevel.Information;
        // The host filters at Information by default, before any provider sees a message.
        builder.Logging.SetMinimumLevel(level);
        builder.Logging.AddFile(Path.Combine(logDir, "tallatro-service-{Date}.log"), level,
            fileSizeLimitBytes: logging.MaxFileSizeBytes, retainedFileCountLimit: logging.RetainedFileCountLimit);

        var services = builder.Services;
        services.AddSingleton(config);
        services.AddSingleton<EventBroadcaster>();
        services.AddSingleton(_ => new ReadHistory(ServicePaths.HistoryDbPath));
        services.AddSingleton(sp => new OfflineQueue(ServicePaths.QueueDbPath, sp.GetRequiredService<ILogger<OfflineQueue>>()));
        services.AddSingleton<ReadProcessor>();
        services.AddSingleton<DeviceManager>();
        // config.Current is read inside the factory, so at first resolution. Resolving
        // HeartbeatService first creates DeviceManager for its Providers.
        services.AddSingleton(sp => new HeartbeatService(config.Current, sp.GetRequiredService<DeviceManager>().Providers,
            sp.GetRequiredService<ILogger<HeartbeatService>>()));
        services.AddSingleton(sp => new EventPublisher(config.Current, sp.GetRequiredService<ILogger<EventPublisher>>()));
        services.AddSingleton<RpcDispatcher>();
        services.AddSingleton<JsonRpcPipeServer>();
        // The host starts hosted services in registration order, so ServiceWorker starts before
        // ReadTransfer.
        services.AddHostedService<ServiceWorker>();
        services.AddHostedService<ReadTransfer>();
        return builder.Build();
    }
}
