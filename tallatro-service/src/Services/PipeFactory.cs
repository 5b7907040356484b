using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;

namespace tallatro_service.Services;

/// <summary>
/// Creates the server ends of the service's pipes. As a Windows service the process runs as
/// LocalSystem, so the default pipe ACL would shut out the signed-in user running the app.
/// </summary>
public static class PipeFactory
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            // Run as a console program without elevation, the current user must be able to create the next pipe instances.
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(pipeName, direction, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
        return new NamedPipeServerStream(pipeName, direction, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Hands each connection to onConnected until cancelled. The first instance exists when this
    /// returns, and the next one is opened before a connection is handed on, because on Unix the
    /// pipe closes with its last instance and resets the clients waiting on it.
    /// </summary>
    public static Task AcceptAsync(string pipeName, PipeDirection direction, Action<NamedPipeServerStream> onConnected,
        ILogger logger, CancellationToken ct)
    {
        var first = Create(pipeName, direction);
        return Task.Run(async () =>
        {
            var next = first;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await next.WaitForConnectionAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Pipe {PipeName}: connection failed", pipeName);
                    next.Dispose();
                    next = Create(pipeName, direction);
                    continue;
                }
                var connected = next;
                next = Create(pipeName, direction);
                onConnected(connected);
            }
            next.Dispose();
        });
    }
}
