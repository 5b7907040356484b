namespace tallatro.Models;

/// <summary>
/// Contents of window_settings.json: the main window's size and position, and the device last
/// picked on the test page.
/// </summary>
public sealed class WindowSettings
{
    public const int MinWidth = 800;
    public const int MinHeight = 600;
    public const int DefaultWidth = 1200;
    public const int DefaultHeight = 800;

    public int Width { get; set; } = DefaultWidth;
    public int Height { get; set; } = DefaultHeight;
    /// <summary>Null until the window was moved once; the system then places it.</summary>
    public int? X { get; set; }
    public int? Y { get; set; }
    public string? LastDiagnosticDeviceId { get; set; }

    /// <summary>
    /// Keeps a hand-edited or damaged file from opening an unusably small window.
    /// </summary>
    public void Normalize()
    {
        if (Width < MinWidth) Width = Width <= 0 ? DefaultWidth : MinWidth;
        if (Height < MinHeight) Height = Height <= 0 ? DefaultHeight : MinHeight;
    }
}
