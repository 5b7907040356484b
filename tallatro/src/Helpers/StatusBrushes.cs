/*
 * Supplies status brushes from the application's theme resources, falling back to a fixed solid
 * colour when a key is missing or holds something other than a Brush.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace tallatro.Helpers;

public static class StatusBrushes
{
    public static Brush Success => ThemeBrush("SystemFillColorSuccessBrush", Colors.Green);
    public static Brush Caution => ThemeBrush("SystemFillColorCautionBrush", Colors.DarkOrange);
    public static Brush Critical => ThemeBrush("SystemFillColorCriticalBrush", Colors.Firebrick);
    public static Brush Neutral => ThemeBrush("TextFillColorSecondaryBrush", Colors.Gray);

    private static Brush ThemeBrush(string key, Color fallback)
    {
        // The lookup runs on every property access and needs Application.Current to exist; the
        // fallback is a new SolidColorBrush on each call.
        if (Application.Current.Resources.TryGetValue(key, out var resource) && resource is Brush brush)
            return brush;
        return new SolidColorBrush(fallback);
    }
}
