/*
 * Turns two readings, whether the service answers on its pipe and its SCM state (null when not
 * registered), into a German status text for the settings card.
 */
using System.ServiceProcess;

namespace tallatro.Services;

/// <summary>Formats Windows service state for the settings card (GUI / Named Pipes).</summary>
public static class TallaTroServiceStatusFormatter
{
    public static string FormatSettingsWindowsServiceStatus(bool pipeReachable, ServiceControllerStatus? scm)
    {
        if (pipeReachable)
        {
            // A reachable pipe wins over the SCM state: Stopped and Running both read as running
            // here, and null means the process answers without being registered.
            return scm == ServiceControllerStatus.StartPending ? "startet …"
                : scm == ServiceControllerStatus.StopPending ? "wird gestoppt …"
                : scm == ServiceControllerStatus.Paused || scm == ServiceControllerStatus.PausePending ? "pausiert"
                : scm is null ? "läuft, ist aber nicht als Windows-Dienst installiert"
                : "läuft";
        }

        return scm switch
        {
            ServiceControllerStatus.Stopped => "gestoppt",
            ServiceControllerStatus.StartPending => "startet …",
            ServiceControllerStatus.StopPending => "wird gestoppt …",
            ServiceControllerStatus.Paused or ServiceControllerStatus.PausePending => "pausiert",
            ServiceControllerStatus.Running => "läuft, antwortet aber nicht – Dienst neu starten",
            null => "nicht installiert",
            _ => "nicht erreichbar"
        };
    }
}
