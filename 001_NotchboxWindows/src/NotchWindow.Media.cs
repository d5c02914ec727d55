using System.Windows;

namespace Notchbox.Windows;

internal sealed partial class NotchWindow
{
    private void StartMedia() { }
    private void MediaFrame(double now) { }
    private UIElement PlayingBars() => Ui.Text("");
    private UIElement MediaView() => Ui.Text("");
}
