/*
 * Runs the app as a single instance: a later launch signals the running one and exits. The first
 * instance sets process-wide networking and render options, runs the WPF window until it closes,
 * and reports startup failures in a message box that names the log path.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Notchbox.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        using var mutex = new Mutex(true, "Local\\Notchbox.Windows.x64", out var firstInstance);
        if (!firstInstance)
        {
            // The mutex is owned elsewhere, so this process only posts Native.ShowMessage and
            // exits with 0.
            Native.PostMessage(new IntPtr(0xFFFF), Native.ShowMessage, IntPtr.Zero, IntPtr.Zero);
            return 0;
        }
        try
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var version = Environment.OSVersion.Version;
            // On NT 6.0 and 6.1, rendering is forced to software.
            if (version.Major == 6 && version.Minor <= 1)
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            application.DispatcherUnhandledException += (_, e) => Log.Write(e.Exception);
            var window = new NotchWindow(new LocalStore(null, null));
            application.Run(window);
            GC.KeepAlive(mutex);
            return 0;
        }
        catch (Exception exception)
        {
            Log.Write(exception);
            MessageBox.Show(
                "Не удалось запустить Notchbox.\n\n" + exception.Message + "\n\nЖурнал: " + Log.Path,
                "Notchbox", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
