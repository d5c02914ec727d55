/*
 * Opens a panel after the pointer has stayed inside for 0.30 seconds, and closes it after the
 * pointer has stayed outside for 0.55 seconds. While a menu is open, closing is put off. A panel
 * opened with the pointer outside stays open until the pointer has first been inside. After any
 * Close, the panel cannot reopen until the pointer leaves. Update returns true when IsOpen
 * changes.
 */
namespace Notchbox.Core;

public sealed class HoverState
{
    double? enteredAt, exitedAt;
    bool visited, suppressed;
    public bool IsOpen { get; private set; }

    public void Open(bool inside) { IsOpen = true; visited = inside; exitedAt = enteredAt = null; }
    public void Close() { IsOpen = false; suppressed = true; exitedAt = enteredAt = null; }

    public bool Update(bool inside, bool menuOpen, double now)
    {
        var before = IsOpen;
        if (IsOpen)
        {
            if (inside) visited = true;
            if (inside || menuOpen || !visited) exitedAt = null;
            else if (exitedAt is null) exitedAt = now;
            else if (now - exitedAt.Value >= 0.55) Close();
        }
        else if (!inside) { enteredAt = null; suppressed = false; }
        else if (!suppressed)
        {
            if (enteredAt is null) enteredAt = now;
            else if (now - enteredAt.Value >= 0.30) Open(true);
        }
        return before != IsOpen;
    }
}
