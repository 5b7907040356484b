namespace tallatro.Helpers;

/// <summary>
/// UI-domain health category of a device.
/// </summary>
public enum DeviceHealth
{
    /// <summary>
    /// Ready, Unavailable and Unknown are the only health categories a device can show.
    /// </summary>
    Ready,
    Unavailable,
    Unknown,
}
