/*
 * Turns launch at sign-in on or off through a Notchbox value under the current user's Run key,
 * which holds the quoted assembly path followed by --startup.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Notchbox.Windows;

internal static class StartupService
{
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool IsEnabled
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(Key);
                // Only an exact match with the current command counts as enabled, so a value
                // pointing at another path reads as off.
                return key?.GetValue("Notchbox") is string value && value == Command;
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException
                or IOException)
            {
                Log.Write(exception);
                return false;
            }
        }
    }

    private static string Command => "\"" + Assembly.GetExecutingAssembly().Location + "\" --startup";

    public static void SetEnabled(bool enabled)
    {
        // This InvalidOperationException is one that PreferencesEffects.Apply catches; deleting a
        // missing value does not throw.
        using var key = Registry.CurrentUser.CreateSubKey(Key)
            ?? throw new InvalidOperationException("Не удалось открыть настройки автозапуска.");
        if (enabled) key.SetValue("Notchbox", Command, RegistryValueKind.String);
        else key.DeleteValue("Notchbox", false);
    }
}
