using System.Windows;

namespace Notchbox.Windows;

internal sealed partial class NotchWindow
{
    private void StartClipboard() { }
    private void ListenClipboard() { }
    private void CaptureClipboard() { }
    private void ClipboardFrame() { }
    private UIElement ClipboardView() => Ui.Text("");
}
