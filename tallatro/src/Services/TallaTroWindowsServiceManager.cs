/*
 * Locates the service's published files and install scripts, and controls the Windows service
 * through the Service Control Manager or elevated PowerShell. FindServicePublishDirectory tries a
 * fixed list of folders near the app and in build output trees, returning the first that holds the
 * service exe. The non-elevated start and stop calls use ServiceController and wait up to a
 * minute. The elevated variants only launch PowerShell through a UAC prompt and report whether
 * that process started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace tallatro.Services;

/// <summary>
/// Windows service registration and control (SCM status, start/stop, elevated install scripts).
/// </summary>
public static class TallaTroWindowsServiceManager
{
    /// <summary>Must be aligned with installer/Install-TallaTroService.ps1.</summary>
    public const string WindowsServiceName = "tallatro-service";

    /// <summary>Release artifact from <c>installer/Publish-TallaTroService.ps1</c>.</summary>
    private const string ServiceExeFileName = "tallatro-service.exe";

    /// <summary>
    /// Publish-Unterordner neben UI (z. B. <c>\Service\win-x64</c> nach <c>Publish-TallaTroService.ps1</c>).
    /// </summary>
    public static string? FindServicePublishDirectory()
    {
        // Candidates are checked in insertion order, so a Service folder next to the app or one
        // level up is preferred over any build output folder.
        var root = AppContext.BaseDirectory;
        var candidates = new List<string>();

        // Only deduplicates case-insensitively by full path; existence is checked later through
        // the exe file.
        void AddCandidate(string path)
        {
            // GetFullPath resolves ".." segments, so two spellings of the same folder collapse to
            // one entry.
            var full = Path.GetFullPath(path);
            if (candidates.Contains(full, StringComparer.OrdinalIgnoreCase))
                return;
            candidates.Add(full);
        }

        AddCandidate(Path.Combine(root, "Service"));
        AddCandidate(Path.Combine(root, "..", "Service"));

        // Walks the base folder and up to eight parents. Because the base folder ends with a
        // separator, the first step only removes that separator. At a drive root GetDirectoryName
        // returns null, so probe stays there and the repeated paths are deduplicated.
        for (var up = 0; up <= 8; up++)
        {
            var probe = root;
            for (var i = 0; i < up; i++)
                probe = Path.GetDirectoryName(probe) ?? probe;

            foreach (var configuration in new[] { "Debug", "Release" })
            {
                // An empty runtime id adds only the publish path without a runtime segment; with
                // an id, e.g. win-x64, both
                // probe\tallatro.Service\bin\Release\net10.0\win-x64\publish and the same path
                // without \publish are added.
                foreach (var rid in new[] { "win-x64", "win-arm64", "" })
                {
                    var middle = string.IsNullOrEmpty(rid)
                        ? Array.Empty<string>()
                        : new[] { rid };

                    foreach (var projectFolder in new[] { "tallatro.Service", WindowsServiceName })
                    {
                        var publishParts = new List<string> { probe, projectFolder, "bin", configuration, "net10.0" };
                        publishParts.AddRange(middle);
                        publishParts.Add("publish");
                        AddCandidate(Path.Combine(publishParts.ToArray()));

                        if (middle.Length > 0)
                        {
                            var directParts = new List<string> { probe, projectFolder, "bin", configuration, "net10.0" };
                            directParts.AddRange(middle);
                            AddCandidate(Path.Combine(directParts.ToArray()));
                        }
                    }
                }
            }
        }

        // Errors while probing a candidate, such as an invalid path, are swallowed and the next
        // candidate is tried; null means no candidate holds the exe.
        foreach (var dir in candidates)
        {
            try
            {
                if (File.Exists(Path.Combine(dir, ServiceExeFileName)))
                    return dir;
            }
            catch
            {
                // continue
            }
        }

        return null;
    }

    /// <summary>Relative Pfade unter der Basis der UI-Assemblies (z. B. Release/win11-x64).</summary>
    public static string InstallScriptRelativePath =>
        Path.Combine("installer", "Install-TallaTroService.ps1");

    public static string UninstallScriptRelativePath =>
        Path.Combine("installer", "Uninstall-TallaTroService.ps1");

    public static string? ResolveInstallScriptPath()
    {
        // Resolved against the app's base folder; null when the script file is absent, which
        // TryElevatedInstall reports as an error.
        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, InstallScriptRelativePath));
        return File.Exists(path) ? path : null;
    }

    public static string? ResolveUninstallScriptPath()
    {
        var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, UninstallScriptRelativePath));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Liest den SCM-Status des Dienstes bzw. <c>null</c>, wenn er nicht registriert ist.
    /// </summary>
    public static ServiceControllerStatus? TryGetRegisteredStatus()
    {
        // Any InvalidOperationException or Win32Exception while reading the status, including the
        // one for a service that is not registered, yields null.
        try
        {
            using var sc = new ServiceController(WindowsServiceName);
            sc.Refresh();
            return sc.Status;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary><c>Start-Service tallatro-service</c> — für Settings-UI (Service-Start).</summary>
    public static bool TryStartServiceNonElevated(out string? errorMessage)
    {
        // Already running counts as success without a start call; a pending start is only waited
        // on, so Start is never sent to a service that is starting.
        errorMessage = null;
        try
        {
            using var sc = new ServiceController(WindowsServiceName);
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Running)
                return true;

            if (sc.Status == ServiceControllerStatus.StartPending)
            {
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                return sc.Status == ServiceControllerStatus.Running;
            }

            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Only these two exception types become false with their message; otherwise the result
            // is true only if the status after waiting is Running.
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary><c>Stop-Service tallatro-service</c></summary>
    public static bool TryStopServiceNonElevated(out string? errorMessage)
    {
        // Mirrors the start path: Stopped returns at once, StopPending is only waited on, and
        // otherwise Stop is sent and awaited for up to 60 seconds.
        errorMessage = null;
        try
        {
            using var sc = new ServiceController(WindowsServiceName);
            sc.Refresh();
            if (sc.Status == ServiceControllerStatus.Stopped)
                return true;

            if (sc.Status == ServiceControllerStatus.StopPending)
            {
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                return sc.Status == ServiceControllerStatus.Stopped;
            }

            sc.Stop();
            sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
            return sc.Status == ServiceControllerStatus.Stopped;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>Startet einen Prozess mit UAC-Anhebung (<c>runas</c>).</summary>
    public static bool TryStartElevatedProcess(string fileName, string arguments, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // The runas verb needs shell execution; Windows then shows the UAC prompt before the
            // process starts.
            var psi = new ProcessStartInfo(fileName)
            {
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Normal
            };

            // The process is not waited on, so true only means the elevated process was launched,
            // not that its script succeeded.
            using var process = Process.Start(psi);
            return process != null;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Native error 1223 is the case mapped to the UAC-cancel message; other Win32 errors
            // keep their own text.
            errorMessage = ex.NativeErrorCode == 1223
                ? "Die Anforderung wurde abgebrochen (UAC)."
                : ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>PowerShell mit Administratorrechten: Install-TallaTroService.ps1</summary>
    public static bool TryElevatedInstall(string serviceDirectory, out string? errorMessage)
    {
        var script = ResolveInstallScriptPath();
        if (script == null)
        {
            errorMessage = "Install-Skript nicht gefunden (installer/Install-TallaTroService.ps1).";
            return false;
        }

        // The path is made absolute without a trailing separator, because a backslash right before
        // the closing quote would be read as escaping that quote. A quote inside the path would
        // end the argument early, so it is rejected.
        serviceDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(serviceDirectory));
        if (serviceDirectory.Contains('"'))
        {
            errorMessage = "Ungültiges Dienstverzeichnis.";
            return false;
        }

        var args = $"-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"{script}\" -ServiceDirectory \"{serviceDirectory}\"";
        return TryStartElevatedProcess("powershell.exe", args, out errorMessage);
    }

    /// <summary>PowerShell mit Administratorrechten: Uninstall-TallaTroService.ps1</summary>
    public static bool TryElevatedUninstall(bool removeProgramData, out string? errorMessage)
    {
        var script = ResolveUninstallScriptPath();
        if (script == null)
        {
            errorMessage = "Deinstall-Skript nicht gefunden (installer/Uninstall-TallaTroService.ps1).";
            return false;
        }

        // The leading space keeps the switch separate from the quoted script path.
        var removeArg = removeProgramData ? " -RemoveProgramData" : "";
        var args = "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"" + removeArg;
        return TryStartElevatedProcess("powershell.exe", args, out errorMessage);
    }

    /// <summary>Administratoren können den installierten Dienst manuell starten.</summary>
    public static bool TryElevatedStartService(out string? errorMessage)
    {
        // The service name sits in single quotes inside the double-quoted -Command text; with
        // -ErrorAction Stop a failed start ends that command with an error, which this method does
        // not see.
        var args =
            $"-NoLogo -NoProfile -Command \"Start-Service -Name '{WindowsServiceName}' -ErrorAction Stop\"";
        return TryStartElevatedProcess("powershell.exe", args, out errorMessage);
    }

    /// <summary>Administratoren können den installierten Dienst manuell stoppen.</summary>
    public static bool TryElevatedStopService(out string? errorMessage)
    {
        // -Force lets Stop-Service stop the service even when other services depend on it.
        var args =
            $"-NoLogo -NoProfile -Command \"Stop-Service -Name '{WindowsServiceName}' -Force -ErrorAction Stop\"";
        return TryStartElevatedProcess("powershell.exe", args, out errorMessage);
    }
}
