/*
 * Defines what a reader device provides: lifecycle calls, LED and buzzer control, UID reads and an
 * observable stream of events.
 */
using tallatro_service.Models;

namespace tallatro_service.Interfaces;

public interface IDeviceProvider : IDisposable
{
    string DeviceId { get; }
    string DeviceType { get; }
    bool IsConnected { get; }
    IObservable<DeviceEvent> Events { get; }

    Task InitializeAsync(DeviceConfig config, CancellationToken cancellationToken = default);
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    Task<bool> ControlLedBuzzerAsync(bool ledOn, bool buzzerOn, int durationMs = 100, CancellationToken cancellationToken = default, string? ledColor = null);
    Task<string> ReadUidAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body ignores commandType and turns both LED and buzzer on for durationMs (1500
    /// ms unless given), passing the optional color through.
    /// </summary>
    Task<bool> ExecuteDeviceCommandAsync(string commandType, int durationMs = 1500, CancellationToken cancellationToken = default, string? ledColor = null)
    {
        return ControlLedBuzzerAsync(true, true, durationMs, cancellationToken, ledColor);
    }
}
