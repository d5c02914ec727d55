/*
 * Marks an entry as just copied and reports, 0.3 seconds later, that the mark should be dismissed.
 * ShouldDismiss returns true only once per Copied call, and EntryId stays set until Clear runs.
 */
using System;

namespace Notchbox.Core;

public sealed class CopyFeedback
{
    public const double DismissDelaySeconds = 0.3;
    DateTime? dismissAt;
    public string? EntryId { get; private set; }

    public void Copied(string entryId, DateTime now) { EntryId = entryId; dismissAt = now.AddSeconds(DismissDelaySeconds); }

    public bool ShouldDismiss(DateTime now)
    {
        if (dismissAt is null || now < dismissAt) return false;
        dismissAt = null; return true;
    }

    public void Clear() { EntryId = null; dismissAt = null; }
}
