/*
 * Shows a time string as one clipped cell per character. When a character changes, the old glyph
 * slides up and out while the new one slides in from below. Cells persist between calls and are
 * rebuilt only when the string length changes. The last string shown is kept in clock so each
 * update can compare characters position by position.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Notchbox.Windows;

internal sealed class RollingClock : StackPanel
{
    private string clock = "";
    private readonly List<Grid> cells = [];

    public RollingClock()
    {
        Orientation = Orientation.Horizontal;
        HorizontalAlignment = HorizontalAlignment.Center;
    }

    public void Update(string value, bool animate)
    {
        if (clock == value) return;
        // Strings longer than five characters, such as 1:02:03, use 31 px text; shorter ones such
        // as 12:34 use 43 px, which gives cells 53.75 px tall.
        var fontSize = value.Length > 5 ? 31.0 : 43;
        var cellHeight = fontSize * 1.25;
        var rebuild = clock.Length != value.Length;
        if (rebuild)
        {
            Children.Clear();
            cells.Clear();
            for (var index = 0; index < value.Length; index++)
            {
                // Colons get 0.3 em of width and other characters 0.63 em. The -0.75 margins pull
                // neighbouring cells together, and the outer edges get no margin.
                var cell = new Grid
                {
                    Width = fontSize * (value[index] == ':' ? .3 : .63),
                    Height = cellHeight,
                    ClipToBounds = true,
                    Margin = new Thickness(index == 0 ? 0 : -.75, 0, index == value.Length - 1 ? 0 : -.75, 0)
                };
                Children.Add(cell);
                cells.Add(cell);
            }
        }
        for (var index = 0; index < value.Length; index++)
        {
            if (!rebuild && clock[index] == value[index]) continue;
            var cell = cells[index];
            // The last two characters take the accent color.
            var text = Ui.Text(value[index].ToString(), fontSize,
                index >= value.Length - 2 ? Ui.Accent : Ui.Foreground);
            text.FontWeight = FontWeights.SemiBold;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            text.TextWrapping = TextWrapping.NoWrap;
            if (rebuild || !animate || !SystemParameters.ClientAreaAnimation)
            {
                cell.Children.Clear();
                cell.Children.Add(text);
                continue;
            }
            // Only the newest child is animated out; Clear drops any glyph left over from an
            // interrupted slide.
            var previous = cell.Children.Count > 0 ? cell.Children[cell.Children.Count - 1] as TextBlock : null;
            cell.Children.Clear();
            if (previous != null)
            {
                var outgoing = new TranslateTransform();
                previous.RenderTransform = outgoing;
                cell.Children.Add(previous);
                outgoing.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -cellHeight,
                    TimeSpan.FromSeconds(.26)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            }
            var incoming = new TranslateTransform();
            text.RenderTransform = incoming;
            cell.Children.Add(text);
            // The incoming glyph starts one cell height below and rises to 0 over 0.26 s while the
            // old one rises by the same amount. ClipToBounds hides both outside the cell.
            var motion = new DoubleAnimation(cellHeight, 0, TimeSpan.FromSeconds(.26))
                { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            motion.Completed += (_, _) =>
            {
                if (previous != null) cell.Children.Remove(previous);
            };
            incoming.BeginAnimation(TranslateTransform.YProperty, motion);
        }
        clock = value;
        AutomationProperties.SetName(this, "Таймер: " + clock);
    }
}
