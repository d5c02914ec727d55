/*
 * Draws five rounded bars whose heights follow a separate sine wave for each bar, driven by the
 * time passed to Advance. When Playing is false or system animations are off, the bars sit flat at
 * a fifth of the height.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Notchbox.Windows;

internal sealed class PlaybackActivity : FrameworkElement
{
    public Brush Color { get; set; } = Brushes.White;
    public bool Playing { get; set; }
    private double time;

    /// <summary>
    /// Stores the absolute time rather than adding to it, and skips the redraw while not playing or
    /// hidden.
    /// </summary>
    public void Advance(double seconds)
    {
        if (!Playing || !IsVisible) return;
        time = seconds;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth / 9;
        // Five bars at slots 0, 2, 4, 6 and 8, with gaps between them, fill nine widths.
        for (var index = 0; index < 5; index++)
        {
            var phase = time * (3.1 + index * .31) + index * 1.7;
            var ratio = Playing && SystemParameters.ClientAreaAnimation ? .25 + .75 * (Math.Sin(phase) + 1) / 2 : .2;
            var height = Math.Max(3, ActualHeight * ratio);
            dc.DrawRoundedRectangle(Color, null, new Rect(index * 2 * width, (ActualHeight - height) / 2, width, height),
                width / 2, width / 2);
        }
    }
}
