using System;
using System.IO;

namespace tallatro.Services;

/// <summary>
/// Shared paths for tallatro Service and GUI (Named Pipes + local config).
/// </summary>
public static class ServiceDataPaths
{
    /// <summary>
    /// Machine-wide ProgramData folder shared by the service and the GUI.
    /// </summary>
    public static string BaseDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "dorvoRo", "tallatro-service");

    public static string ConfigFile => Path.Combine(BaseDir, "config.json");

    public static string LogDir => Path.Combine(BaseDir, "logs");
}
