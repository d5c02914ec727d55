using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Notchbox.Windows;

/// <summary>
/// Vector icons drawn on a 24 by 24 grid and scaled into a square of the requested size.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Open figures are lines and closed ones are filled, so one path can hold both.
    /// </summary>
    private static readonly Dictionary<string, string> Shapes = new()
    {
        ["play"] = "M7 4L19 12L7 20Z",
        ["pause"] = "M6 4H10V20H6Z M14 4H18V20H14Z",
        ["previous"] = "M5 4H7V20H5Z M19 4L8 12L19 20Z",
        ["next"] = "M17 4H19V20H17Z M5 4L16 12L5 20Z",
        ["settings"] = "M3 7H21 M3 17H21 M6.5 7A2.5 2.5 0 1 0 11.5 7A2.5 2.5 0 1 0 6.5 7Z M12.5 17A2.5 2.5 0 1 0 17.5 17A2.5 2.5 0 1 0 12.5 17Z"
    };

    public static FrameworkElement Create(string name, double size, Brush color)
    {
        var geometry = Geometry.Parse(Shapes[name]).Clone();
        geometry.Transform = new ScaleTransform(size / 24, size / 24);
        return new Path
        {
            Data = geometry, Width = size, Height = size, Fill = color, Stroke = color,
            StrokeThickness = size / 14, StrokeLineJoin = PenLineJoin.Round, SnapsToDevicePixels = true
        };
    }
}
