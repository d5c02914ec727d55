using System.Windows;

namespace Notchbox.Windows;

internal sealed partial class NotchWindow
{
    private void StartTimer() { }
    private void TimerFrame() { }
    private UIElement CompactTimer() => Ui.Text("");
    private UIElement TimerView() => Ui.Text("");
}
