/*
 * Keeps clipboard entries in memory, newest first, within limits on count and total bytes, and
 * removes the oldest unpinned entries first. The constructor cleans saved entries: it drops
 * invalid ones, reclassifies file entries, and merges entries with the same Id. Add moves a
 * repeated item to the front and keeps its pin state.
 */
using System.Collections.Generic;
using System.Linq;

namespace Notchbox.Core;

public sealed class ClipboardHistory
{
    public const int MaximumCount = 1000, MaximumPinned = 20;
    public const long MaximumBytes = 48L * 1024 * 1024;
    readonly List<ClipEntry> entries;
    public IReadOnlyList<ClipEntry> Entries => entries;

    /// <summary>
    /// When several entries share an Id, it keeps the pinned one first and then the newest one.
    /// </summary>
    public ClipboardHistory(IEnumerable<ClipEntry>? saved = null)
    {
        entries = (saved ?? [])
            .Where(static e => e is not null && e.IsValid && e.Size <= MaximumBytes)
            .Select(static e => e.ReclassifyFiles())
            .GroupBy(static e => e.Id)
            .Select(static group => group.OrderByDescending(static e => e.Pinned).ThenByDescending(static e => e.CreatedUtc).First())
            .OrderByDescending(static e => e.CreatedUtc).ToList();
        // Trim removes only unpinned entries. If pinned entries alone are still over the limits,
        // the loop after it removes the oldest entries whether or not they are pinned.
        Trim();
        while (OverLimit) entries.RemoveAt(entries.Count - 1);
    }

    bool OverLimit => entries.Count > MaximumCount || entries.Sum(static e => e.Size) > MaximumBytes;
    void Trim() { while (OverLimit) { var index = entries.FindLastIndex(static e => !e.Pinned); if (index < 0) break; entries.RemoveAt(index); } }

    /// <summary>
    /// Returns false when the entry is rejected, or when Trim removes it again. It compares the
    /// pinned entries other than this one against the limits, because Trim cannot remove those to
    /// make room.
    /// </summary>
    public bool Add(ClipEntry entry)
    {
        if (!entry.CanImport || entry.Size > MaximumBytes) return false;
        var current = entries.FirstOrDefault(e => e.Id == entry.Id);
        entry.Pinned = current?.Pinned ?? false;
        var pinnedSize = entries.Where(e => e.Pinned && e.Id != entry.Id).Sum(static e => e.Size);
        if (entries.Count(e => e.Pinned && e.Id != entry.Id) >= MaximumCount || pinnedSize + entry.Size > MaximumBytes) return false;
        if (current is not null) entries.Remove(current);
        entries.Insert(0, entry); Trim(); return entries.Contains(entry);
    }

    public bool TogglePin(ClipEntry entry)
    {
        if (!entries.Contains(entry)) return false;
        // Unpinning is always allowed, but pinning is refused once 20 entries are pinned.
        if (!entry.Pinned && entries.Count(static e => e.Pinned) >= MaximumPinned) return false;
        entry.Pinned = !entry.Pinned;
        return true;
    }

    public void Remove(ClipEntry entry) => entries.Remove(entry);
    public void ClearUnpinned() => entries.RemoveAll(static e => !e.Pinned);
}
