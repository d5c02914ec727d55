/*
 * Decides when the compact notch hides because the pointer is in the top band but outside the
 * center area. The notch stays visible while it is expanded or files are being dragged. It
 * reappears 0.2 seconds after the pointer leaves the band. For example, leaving at now = 10 sets
 * restoreAt to 10.2, and the first Update at 10.2 or later shows the notch again. Update returns
 * true only when IsHidden changes.
 */
namespace Notchbox.Core;

public sealed class CompactVisibility
{
    public const double RestoreDelaySeconds = 0.2;
    double? restoreAt;
    public bool IsHidden { get; private set; }

    public bool Update(bool overTopBand, bool overCenter, bool expanded, bool draggingFiles, double now)
    {
        var before = IsHidden;
        if (expanded || draggingFiles)
        {
            restoreAt = null;
            IsHidden = false;
        }
        else if (overTopBand)
        {
            restoreAt = null;
            if (!overCenter) IsHidden = true;
        }
        else if (IsHidden && now >= (restoreAt ??= now + RestoreDelaySeconds))
        {
            restoreAt = null;
            IsHidden = false;
        }
        return before != IsHidden;
    }
}
