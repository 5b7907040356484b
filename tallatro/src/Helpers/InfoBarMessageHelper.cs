/*
 * Puts a message into an InfoBar as selectable, wrapping text inside a height-capped vertical
 * scroller, so long messages can be read and copied. Message is cleared in both branches so the
 * text never also shows in the built-in message line; a null InfoBar is ignored and an empty
 * message removes the content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace tallatro.Helpers;

public static class InfoBarMessageHelper
{
    public static void SetSelectableMessage(InfoBar? infoBar, string? message)
    {
        if (infoBar is null)
        {
            return;
        }

        if (string.IsNullOrEmpty(message))
        {
            infoBar.Message = "";
            infoBar.Content = null;
            return;
        }

        infoBar.Message = "";
        var selectableText = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
        };

        // With horizontal scrolling disabled, the TextBlock wraps at the bar's width instead of
        // growing wider, and only text taller than 220 scrolls.
        infoBar.Content = new ScrollViewer
        {
            Content = selectableText,
            MaxHeight = 220,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollMode = ScrollMode.Auto
        };
    }
}
