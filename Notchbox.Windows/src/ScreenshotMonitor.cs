/*
 * Watches one folder for created or renamed image files and passes each one to the import callback
 * once it has settled. Watcher events, raised off the UI thread, record the path with a timestamp
 * in a concurrent map. A one-second DispatcherTimer then imports entries that are at least a
 * second old, readable and non-empty. Calling Configure again with the same folder while enabled
 * changes nothing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Notchbox.Windows;

internal sealed class ScreenshotMonitor : IDisposable
{
    private readonly Action<string[]> import;
    private readonly ConcurrentDictionary<string, DateTime> pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private FileSystemWatcher? watcher;
    private string activeFolder = "";

    public ScreenshotMonitor(Action<string[]> import)
    {
        this.import = import;
        timer.Tick += (_, _) => Drain();
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, nint token, out nint path);

    public static string DefaultFolder()
    {
        var screenshots = new Guid("B7BEDE81-DF94-4682-A7D8-57A52620B86F");
        // A nonzero HRESULT falls back to a Screenshots folder under Pictures. Otherwise the
        // returned string is copied and its COM memory freed.
        if (SHGetKnownFolderPath(ref screenshots, 0, IntPtr.Zero, out var path) != 0)
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        try { return Marshal.PtrToStringUni(path) ?? ""; }
        finally { Marshal.FreeCoTaskMem(path); }
    }

    public void Configure(bool enabled, string? selectedFolder)
    {
        var folder = string.IsNullOrWhiteSpace(selectedFolder) ? DefaultFolder() : selectedFolder;
        if (enabled && watcher != null && folder == activeFolder) return;
        watcher?.Dispose();
        watcher = null;
        timer.Stop();
        pending.Clear();
        activeFolder = folder;
        // Disabling still tears down the watcher and clears queued paths, so a later enable starts
        // fresh.
        if (!enabled) return;
        try
        {
            Directory.CreateDirectory(folder);
            watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName,
                IncludeSubdirectories = false
            };
            watcher.Created += (_, e) => Enqueue(e.FullPath);
            watcher.Renamed += (_, e) => Enqueue(e.FullPath);
            watcher.Error += (_, e) => Log.Write(e.GetException());
            watcher.EnableRaisingEvents = true;
            timer.Start();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Log.Write(exception);
        }
    }

    private void Enqueue(string path)
    {
        // The extension is lowered first, so the check ignores case; a repeated event for a path
        // resets its timestamp.
        if (new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp" }.Contains(Path.GetExtension(path).ToLowerInvariant()))
            pending[path] = DateTime.UtcNow;
    }

    private void Drain()
    {
        foreach (var entry in pending.ToArray())
        {
            // Example: a file seen at 0.0 s is skipped by a tick at 0.5 s and tried at 1.5 s. If
            // it is still queued after 30 s, it is dropped.
            if (DateTime.UtcNow - entry.Value < TimeSpan.FromSeconds(1)) continue;
            if (DateTime.UtcNow - entry.Value > TimeSpan.FromSeconds(30))
            {
                pending.TryRemove(entry.Key, out _);
                continue;
            }
            try
            {
                using (var stream = new FileStream(entry.Key, FileMode.Open, FileAccess.Read, FileShare.Read))
                    if (stream.Length == 0) continue;
                if (pending.TryRemove(entry.Key, out _)) import([entry.Key]);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A locked or denied file is retried on later ticks and is logged only once it is
                // past 30 s.
                if (DateTime.UtcNow - entry.Value > TimeSpan.FromSeconds(30))
                {
                    pending.TryRemove(entry.Key, out _);
                    Log.Write(exception);
                }
            }
        }
    }

    public void Dispose()
    {
        watcher?.Dispose();
        timer.Stop();
        pending.Clear();
    }
}
