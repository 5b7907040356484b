using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace tallatro.Services;

/// <summary>
/// Makes sure the background service answers on its pipe: starts the registered Windows service,
/// or else the published tallatro-service.exe as a plain process.
/// </summary>
public sealed class ServiceStarter
{
    private readonly NamedPipesClient _client = new("tallatro-service");

    public async Task<bool> EnsureServiceRunningAsync()
    {
        if (await IsRespondingAsync())
            return true;

        if (TallaTroWindowsServiceManager.TryGetRegisteredStatus() is not null)
        {
            if (!TallaTroWindowsServiceManager.TryStartServiceNonElevated(out _))
                return false;
        }
        else
        {
            var dir = TallaTroWindowsServiceManager.FindServicePublishDirectory();
            if (dir is null)
                return false;
            using var _ = Process.Start(new ProcessStartInfo(Path.Combine(dir, "tallatro-service.exe"))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        // The pipe opens a moment after the process or service has started.
        for (var i = 0; i < 20; i++)
        {
            if (await IsRespondingAsync())
                return true;
            await Task.Delay(500);
        }
        return false;
    }

    private async Task<bool> IsRespondingAsync()
    {
        try
        {
            await _client.CallAsync<object?>("getStatus");
            return true;
        }
        catch
        {
            return false;
        }
    }
}
