/*
 * Supplies a ScrollBar template whose only part is a vertical Track with a thin rounded thumb and
 * invisible page buttons. The result is a 10 px strip that still pages and drags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Notchbox.Windows;

public sealed class SlimScrollTrack : Track
{
    public SlimScrollTrack()
    {
        Orientation = Orientation.Vertical;
        // Reversed so Minimum sits at the top, as in a vertical scroll bar.
        IsDirectionReversed = true;
        var thumbVisual = new FrameworkElementFactory(typeof(Border));
        thumbVisual.SetValue(Border.BackgroundProperty, Ui.Tint(Ui.Muted, .4));
        thumbVisual.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        // With 2 px side margins in the 10 px bar, the visible thumb is 6 px wide; MinHeight 24
        // keeps it large enough to grab.
        thumbVisual.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 2, 0));
        Thumb = new Thumb
        {
            MinHeight = 24,
            Template = new ControlTemplate(typeof(Thumb)) { VisualTree = thumbVisual }
        };
        // Both repeat buttons share one transparent template, so clicks on the empty track still
        // page through the ScrollBar commands.
        var emptyButton = new ControlTemplate(typeof(RepeatButton));
        var visible = new FrameworkElementFactory(typeof(Border));
        visible.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        emptyButton.VisualTree = visible;
        DecreaseRepeatButton = new RepeatButton
        {
            Command = ScrollBar.PageUpCommand,
            Template = emptyButton,
            Focusable = false
        };
        IncreaseRepeatButton = new RepeatButton
        {
            Command = ScrollBar.PageDownCommand,
            Template = emptyButton,
            Focusable = false
        };
    }

    internal static Style CreateStyle()
    {
        // ScrollBar looks up its track by the PART_Track name. The bindings copy Minimum, Maximum,
        // Value and ViewportSize from the templated ScrollBar's properties of the same names.
        var track = new FrameworkElementFactory(typeof(SlimScrollTrack)) { Name = "PART_Track" };
        foreach (var property in new[]
        {
            Track.MinimumProperty, Track.MaximumProperty, Track.ValueProperty, Track.ViewportSizeProperty
        })
        {
            track.SetBinding(property, new Binding(property.Name)
                { RelativeSource = RelativeSource.TemplatedParent });
        }
        return new Style(typeof(ScrollBar))
        {
            Setters =
            {
                new Setter(WidthProperty, 10.0),
                new Setter(Control.BackgroundProperty, Brushes.Transparent),
                new Setter(Control.TemplateProperty,
                    new ControlTemplate(typeof(ScrollBar)) { VisualTree = track })
            }
        };
    }
}
