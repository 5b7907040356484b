/*
 * Supplies the fixed names the app uses for its data folder, autostart value, single-instance
 * mutex and pipe, plus display strings.
 */
using System;
using tallatro.Core.Abstractions;

namespace tallatro;

/// <summary>
/// Zentrale Projektkonfiguration mit App-spezifischen Namen.
/// </summary>
public sealed class AppProfile : IAppProfile
{
    public string AppName => "tallatro";
    public string DataFolderName => "tallatro";
    public string AuthorName => "dorvoRo";
    /// <summary>
    /// The year is read from the clock on each access.
    /// </summary>
    public string CopyrightText => $"© {DateTime.Now.Year} dorvoRo. Alle Rechte vorbehalten.";
    public string MutexName => "Global\\tallatro.SingleInstance";
    public string AutostartRegistryValueName => "tallatro";
    public string SingleInstancePipeName => "tallatro.IPC";
}
