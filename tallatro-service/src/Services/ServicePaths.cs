namespace tallatro_service.Services;

/// <summary>
/// The service's data folder, shared with the app's support page and the Gantner adapter, which
/// read config.json and the logs from the same place.
/// </summary>
public static class ServicePaths
{
    public static string BaseDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorvoRo", "tallatro-service");

    public static string ConfigFile => Path.Combine(BaseDir, "config.json");
    public static string LogDir => Path.Combine(BaseDir, "logs");
    public static string QueueDbPath => Path.Combine(BaseDir, "queue.db");
    public static string HistoryDbPath => Path.Combine(BaseDir, "reads.db");
}
