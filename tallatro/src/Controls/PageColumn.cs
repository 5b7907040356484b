using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace tallatro.Controls;

/// <summary>
/// Begrenzt die Breite des Seiteninhalts (<see cref="ColumnMaxWidth"/>), ohne den Scroll-Container zu
/// verändern. Wird als einziges Element in ein <see cref="ScrollViewer"/> gelegt und richtet den Inhalt
/// bei breitem Fenster am linken Rand aus. Bei schmalem Fenster bleibt der Inhalt über die volle
/// verfügbare Breite sichtbar; nur Höhen-Überhang wird vom ScrollViewer auf Scrollen gelegt, nicht
/// versteckt.
/// </summary>
public sealed class PageColumn : Panel
{
    /// <summary>
    /// Default 1000. Changing it triggers a new measure, so the width limit applies right away.
    /// </summary>
    public static readonly DependencyProperty ColumnMaxWidthProperty =
        DependencyProperty.Register(nameof(ColumnMaxWidth), typeof(double), typeof(PageColumn),
            new PropertyMetadata(1000d, (d, _) => ((PageColumn)d).InvalidateMeasure()));

    public double ColumnMaxWidth
    {
        get => (double)GetValue(ColumnMaxWidthProperty);
        set => SetValue(ColumnMaxWidthProperty, value);
    }

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // Inside a ScrollViewer the available width can be infinite. The minimum then picks
        // ColumnMaxWidth, for example min(∞, 1000) = 1000.
        var width = Math.Min(availableSize.Width, ColumnMaxWidth);
        var measured = new Windows.Foundation.Size(0, 0);
        foreach (var child in Children)
        {
            child.Measure(new Windows.Foundation.Size(width, availableSize.Height));
            measured = new Windows.Foundation.Size(
                Math.Max(measured.Width, child.DesiredSize.Width),
                Math.Max(measured.Height, child.DesiredSize.Height));
        }

        // An infinite width can never be returned from measure, so the children's widest desired
        // width is used then.
        return new Windows.Foundation.Size(double.IsInfinity(width) ? measured.Width : width, measured.Height);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        var width = Math.Min(finalSize.Width, ColumnMaxWidth);
        foreach (var child in Children)
        {
            // Every child starts at x = 0, so on wide windows the column sticks to the left edge.
            // Children overlap rather than stack.
            child.Arrange(new Windows.Foundation.Rect(0, 0, width, finalSize.Height));
        }
        // Reports the full size so the parent does not shrink the panel to the column width.
        return finalSize;
    }
}
