namespace tallatro.Core.Abstractions;

/// <summary>
/// App-specific names (data folder, single-instance mutex and pipe, autostart value).
/// </summary>
public interface IAppProfile
{
    string AppName { get; }
    string DataFolderName { get; }
    string AuthorName { get; }
    string CopyrightText { get; }
    string MutexName { get; }
    string AutostartRegistryValueName { get; }
    string SingleInstancePipeName { get; }
}
