/*
 * Applies the hot-key and launch-at-startup parts of a settings change and returns a user-facing
 * error message, or null on success. When either step fails, the hot key is put back to the
 * previous settings.
 */
using System;
using Notchbox.Core;

namespace Notchbox.Windows;

internal sealed class PreferencesEffects(Func<nint> window)
{
    public const int ShortcutId = 20034;

    public bool RegisterShortcut(AppSettings settings)
    {
        // Unregistering first lets the same id be registered again with new keys.
        Native.UnregisterHotKey(window(), ShortcutId);
        return Native.RegisterHotKey(window(), ShortcutId,
            settings.HotkeyModifiers | Native.NoRepeat, settings.HotkeyKey);
    }

    public string? Apply(AppSettings previous, AppSettings next)
    {
        var shortcutChanged = previous.HotkeyModifiers != next.HotkeyModifiers ||
            previous.HotkeyKey != next.HotkeyKey;
        if (shortcutChanged && !RegisterShortcut(next))
        {
            RegisterShortcut(previous);
            return "Сочетание занято другим приложением.";
        }
        try
        {
            if (previous.LaunchAtStartup != next.LaunchAtStartup)
                StartupService.SetEnabled(next.LaunchAtStartup);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException
            or System.IO.IOException or InvalidOperationException)
        {
            // Startup failed after a new shortcut was registered, so the old shortcut is restored
            // and both settings stay as they were.
            if (shortcutChanged) RegisterShortcut(previous);
            Log.Write(exception);
            return "Не удалось изменить автозапуск.";
        }
        return null;
    }
}
