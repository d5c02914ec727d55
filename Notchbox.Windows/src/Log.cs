using System;
using System.IO;

namespace Notchbox.Windows;

/// <summary>
/// The program's log file in its data folder. Write never throws, so any handler may call it.
/// </summary>
internal static class Log
{
    public static string Folder { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Notchbox");
    public static string Path { get; } = System.IO.Path.Combine(Folder, "notchbox.log");
    private static readonly object Gate = new();

    public static void Write(Exception exception)
    {
        try
        {
            // Pool threads log too, so entries are appended one at a time.
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {exception}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
