/*
 * Loads 240 px thumbnails for ClipEntry items into Image controls, decoding at most two at once on
 * pool threads and keeping up to 96 results by entry id. Requests for an id that is already
 * loading join a waiting list and are all filled when the load ends. The dictionaries are
 * unsynchronised, so Apply must be called from one dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Notchbox.Core;

namespace Notchbox.Windows;

internal sealed class ThumbnailCache
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    private readonly SemaphoreSlim workers = new(2);
    private readonly Dictionary<string, BitmapSource?> cache = new();
    private readonly Dictionary<string, List<WeakReference<Image>>> waiting = new();
    private readonly Queue<string> order = new();

    public async void Apply(ClipEntry entry, Image target)
    {
        if (cache.TryGetValue(entry.Id, out var cached))
        {
            target.Source = cached;
            return;
        }
        if (waiting.TryGetValue(entry.Id, out var targets))
        {
            targets.Add(new WeakReference<Image>(target));
            return;
        }
        // Weak references let an Image dropped from the view be collected before its thumbnail
        // arrives.
        waiting[entry.Id] = [new WeakReference<Image>(target)];
        await workers.WaitAsync();
        BitmapSource? source;
        try
        {
            source = await Task.Run(() => Read(entry));
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            source = null;
        }
        finally { workers.Release(); }
        // Failures are cached as null, so they are not retried until evicted. Eviction is first
        // in, first out: storing a 97th id drops the oldest.
        cache[entry.Id] = source;
        order.Enqueue(entry.Id);
        while (order.Count > 96) cache.Remove(order.Dequeue());
        foreach (var reference in waiting[entry.Id])
            if (reference.TryGetTarget(out var image)) image.Source = source;
        waiting.Remove(entry.Id);
    }

    private static BitmapSource? Read(ClipEntry entry)
    {
        var path = entry.Files.Length > 0 ? entry.Files[0] : null;
        // Files marked Offline or carrying either recall attribute get no thumbnail and are not
        // opened. An exception from GetAttributes reaches Apply, which caches null.
        if (path != null && (File.GetAttributes(path) &
            (FileAttributes.Offline | RecallOnDataAccess | RecallOnOpen)) != 0) return null;
        try
        {
            var image = DecodeImage(entry);
            if (image != null) return image;
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException
            or InvalidOperationException) { }
        // Falls back to the shell thumbnail when decoding fails or finds neither PNG bytes nor an
        // existing file.
        return path == null ? null : ShellThumbnail.Read(path);
    }

    private static BitmapImage? DecodeImage(ClipEntry entry)
    {
        Stream stream;
        if (entry.Png != null) stream = new MemoryStream(entry.Png, false);
        else if (entry.Files.Length > 0 && File.Exists(entry.Files[0]))
            stream = new FileStream(entry.Files[0], FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        else return null;
        using (stream)
        {
            // DelayCreation reads the size without decoding pixels; the stream is then rewound for
            // the real decode.
            var probe = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            var width = probe.PixelWidth;
            var height = probe.PixelHeight;
            stream.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // The longer side is decoded to 240 px, so 1920×1080 becomes 240×135. OnLoad caching
            // lets the stream close after EndInit, and Freeze lets the bitmap leave the pool
            // thread.
            if (width >= height) bitmap.DecodePixelWidth = 240; else bitmap.DecodePixelHeight = 240;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
