/*
 * Starts a hidden PowerShell helper that resumes the app after a manual update, and returns an
 * object owning that helper. PrepareAsync passes the script this process's id, the target version
 * and the name of a fresh named event, then waits up to ten seconds for the script to signal it. A
 * manual-reset event with a "-cancel" suffix stays open in the result; Cancel sets it, and Dispose
 * releases it with the process handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using tallatro.Models;

namespace tallatro.Services;

/// <summary>
/// Helper process that resumes the app after a manual update.
/// <see cref="Cancel"/> signals the helper to abort; <see cref="Dispose"/> releases the handles.
/// </summary>
internal sealed class ManualUpdateRestart(EventWaitHandle cancellation, Process helper) : IDisposable
{
    public void Cancel() => cancellation.Set();

    public void Dispose()
    {
        helper.Dispose();
        cancellation.Dispose();
    }

    public static async Task<ManualUpdateRestart> PrepareAsync(string targetVersion)
    {
        // Reject unparsable or non-canonical versions before they reach the PowerShell helper.
        if (!Version.TryParse(targetVersion, out var parsed) || parsed.ToString(3) != targetVersion)
            throw new InvalidOperationException(
                "Die Update-Version ist ungültig. Bitte erneut nach Updates suchen.");

        var helperPath = Path.Combine(AppContext.BaseDirectory, "installer", "Resume-AfterManualUpdate.ps1");
        if (!File.Exists(helperPath))
            throw new InvalidOperationException("Der Neustarthelfer fehlt. Bitte Setup erneut ausführen.");

        // Unique handshake name per launch.
        var readyEventName = $"Local\\tallatro-manual-update-{Guid.NewGuid():N}";
        EventWaitHandle cancellation;
        Process? helper;
        using (var ready = new EventWaitHandle(false, EventResetMode.AutoReset, readyEventName))
        {
            cancellation = new EventWaitHandle(false, EventResetMode.ManualReset, readyEventName + "-cancel");
            var info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                @"WindowsPowerShell\v1.0\powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each item as its own argument, so the runtime quotes paths with
            // spaces; the process id is formatted invariantly.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", helperPath, "-AppProcessId", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "-TargetVersion", targetVersion, "-ReadyEventName", readyEventName })
                info.ArgumentList.Add(argument);

            helper = null;
            try
            {
                helper = Process.Start(info) ?? throw new InvalidOperationException("Der Neustart nach dem Update konnte nicht vorbereitet werden.");
                // WaitOne blocks, so it runs on the thread pool; a false result after ten seconds
                // counts as failure.
                if (!await Task.Run(() => ready.WaitOne(TimeSpan.FromSeconds(10))))
                    throw new InvalidOperationException("Das Update-Fenster konnte nicht geöffnet werden. Bitte erneut versuchen.");
            }
            catch
            {
                // The using block disposes the ready handle, so only the helper and the cancel
                // event are cleaned up here before the original exception is rethrown.
                if (helper is not null && !helper.HasExited)
                    helper.Kill();
                helper?.Dispose();
                cancellation.Dispose();
                throw;
            }
        }

        // Both handles now belong to the returned object, which the caller has to dispose.
        return new ManualUpdateRestart(cancellation, helper);
    }
}
