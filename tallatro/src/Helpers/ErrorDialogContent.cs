using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace tallatro.Helpers;

/// <summary>
/// Baut den Inhalt des Fehlerdialogs auf. Die Nachricht ist markierbar, damit
/// sie sich kopieren lässt.
/// </summary>
internal static class ErrorDialogContent
{
    /// <summary>
    /// A read-only TextBox is used instead of a TextBlock so the text can be scrolled and copied.
    /// Null text becomes empty, and the size caps keep long stack traces from stretching the
    /// dialog.
    /// </summary>
    public static FrameworkElement CreateSelectableContent(string text) => new TextBox
    {
        Text = text ?? string.Empty,
        IsReadOnly = true,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = true,
        IsSpellCheckEnabled = false,
        FontFamily = new FontFamily("Consolas"),
        MaxHeight = 360,
        MaxWidth = 560,
    };
}
