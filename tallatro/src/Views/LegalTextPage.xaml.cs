/*
 * Loads a text file from the app's Assets/Legal folder and renders it into ContentPanel each time
 * the page is navigated to. A .txt file is shown verbatim in selectable monospace blocks. Any
 * other file is read line by line as a small Markdown subset: "# " sets the page title, "## " adds
 * a subheading, "- " adds a bullet, "Stand:" lines become captions, and other lines become
 * paragraphs with **bold** spans.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.IO;

namespace tallatro.Views;

/// <summary>
/// Generic "document page": shows a legal text (privacy notice or terms of use).
/// Pass the file name as the navigation parameter.
/// </summary>
public sealed partial class LegalTextPage : Page
{
    public LegalTextPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // A navigation parameter that is not a string falls back to this default file.
        var file = e.Parameter as string ?? "Datenverarbeitung.md";
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Legal", file);

        // Clearing first keeps a repeated navigation from appending to the previous content.
        ContentPanel.Children.Clear();

        // A missing file is reported on the page together with the full path that was looked up.
        if (!File.Exists(path))
        {
            PageTitle.Text = "Text nicht gefunden";
            ContentPanel.Children.Add(Paragraph("Die Datei fehlt in der Installation: " + path));
            return;
        }

        // Plain text (e.g. third-party license texts) is shown verbatim.
        if (file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            ShowPlainText(File.ReadAllLines(path));
            return;
        }

        foreach (var raw in File.ReadAllLines(path))
        {
            // Only trailing whitespace is trimmed, so an indented "- x" becomes a paragraph rather
            // than a bullet. Blank lines are skipped entirely.
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                continue;
            }

            // If several "# " lines appear, the last one sets the title. A "## " line never
            // matches this branch because its second character is '#'.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                PageTitle.Text = line[2..];
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                ContentPanel.Children.Add(new TextBlock
                {
                    Text = line[3..],
                    Style = (Style)Application.Current.Resources["SubtitleTextStyle"],
                    FontSize = 16,
                    Margin = new Thickness(0, 14, 0, 2),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal))
            {
                // The bullet sits in an Auto column and the text in a Star column, so wrapped
                // lines stay aligned under the text rather than under the bullet.
                var row = new Grid { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.Children.Add(new TextBlock { Text = "•", Style = (Style)Application.Current.Resources["BodyTextStyle"] });
                var text = Paragraph(line[2..]);
                Grid.SetColumn(text, 1);
                row.Children.Add(text);
                ContentPanel.Children.Add(row);
            }
            else if (line.StartsWith("Stand:", StringComparison.Ordinal))
            {
                ContentPanel.Children.Add(new TextBlock
                {
                    Text = line,
                    Style = (Style)Application.Current.Resources["CaptionTextStyle"]
                });
            }
            else
            {
                ContentPanel.Children.Add(Paragraph(line));
            }
        }
    }

    private void ShowPlainText(string[] lines)
    {
        PageTitle.Text = "Lizenzen von Drittanbietern";

        void AddBlock(string text)
        {
            ContentPanel.Children.Add(new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            });
        }

        // If the first line starts with "tallatro", ignoring a leading byte-order mark, that line
        // and the one after it are skipped.
        var start = lines.Length > 0 && lines[0].TrimStart('\uFEFF').StartsWith("tallatro", StringComparison.Ordinal) ? 2 : 0;
        // The text is split into blocks of 150 lines. For example, 320 lines starting at 0 give
        // blocks 0–149, 150–299 and 300–319.
        for (var i = start; i < lines.Length; i += 150)
        {
            AddBlock(string.Join("\n", lines[i..Math.Min(i + 150, lines.Length)]));
        }

        // Zero spacing makes the chunks read as one continuous text.
        ContentPanel.Spacing = 0;
    }

    private static TextBlock Paragraph(string text)
    {
        var block = new TextBlock
        {
            Style = (Style)Application.Current.Resources["BodyTextStyle"],
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true
        };

        // Minimal **bold** support.
        var parts = text.Split("**");
        // After splitting on "**", odd-indexed parts are the text between markers. For example, "a
        // **b** c" becomes "a ", "b", " c", with "b" in SemiBold. An unmatched "**x" gives "",
        // "x", so "x" is bold up to the end of the line. Empty parts add no run.
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0)
            {
                continue;
            }

            var run = new Run { Text = parts[i] };
            if (i % 2 == 1)
            {
                run.FontWeight = FontWeights.SemiBold;
            }

            block.Inlines.Add(run);
        }

        return block;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Going back only happens when the frame has history.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }
}
