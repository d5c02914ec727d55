using System;

namespace Notchbox.Core;

/// <summary>
/// What the media tab shows between reads: the last snapshot, its position moved on by the clock,
/// a seek shown before the player confirms it, and a message for the user.
/// </summary>
public sealed class MediaPlaybackState
{
    /// <summary>
    /// How long a snapshot is held once reads stop answering, so one missed read does not blank
    /// the panel.
    /// </summary>
    public static readonly TimeSpan HoldTime = TimeSpan.FromSeconds(3);

    double position;
    DateTime positionTime, receivedAt;
    (double Position, DateTime Time)? beforeSeek;
    bool missed;
    long shownSecond;

    public MediaSnapshot? Current { get; private set; }
    public bool IsLoading { get; private set; } = true;
    public string? Message { get; private set; }

    public void Receive(MediaSnapshot? snapshot, DateTime now)
    {
        IsLoading = false;
        if (snapshot is null) { missed = Current is not null; return; }
        // A fresh read is the player's own position, so a seek shown before it has nothing left
        // to undo.
        Current = snapshot; Message = null; missed = false; beforeSeek = null;
        receivedAt = positionTime = now;
        position = snapshot.Position.TotalSeconds;
        shownSecond = (long)Math.Floor(PositionAt(now));
    }

    public double PositionAt(DateTime now)
    {
        if (Current is null) return 0;
        var value = position + (Current.IsPlaying ? (now - positionTime).TotalSeconds * Current.PlaybackRate : 0);
        return Clamp(value);
    }

    double Clamp(double seconds) =>
        Math.Max(0, Current!.Duration > TimeSpan.Zero ? Math.Min(Current.Duration.TotalSeconds, seconds) : seconds);

    /// <summary>
    /// Returns true when something shown changed. A message is said by the Advance or the call
    /// that set it, and cleared by the next Advance, so it is not repeated.
    /// </summary>
    public bool Advance(DateTime now)
    {
        Message = null;
        if (Current is null) return false;
        if (missed && now - receivedAt >= HoldTime)
        {
            Current = null; missed = false; beforeSeek = null;
            Message = "Плеер перестал отвечать.";
            return true;
        }
        if (!Current.IsPlaying) return false;
        var second = (long)Math.Floor(PositionAt(now));
        if (second == shownSecond) return false;
        shownSecond = second;
        return true;
    }

    /// <summary>
    /// Shows the new position at once and remembers the old one for RejectSeek.
    /// </summary>
    public bool PreviewSeek(double seconds, string expectedIdentity, DateTime now)
    {
        if (IsLoading || Current is null || Current.Identity != expectedIdentity || !Current.CanSeek) return false;
        beforeSeek = (position, positionTime);
        position = Clamp(seconds); positionTime = now;
        shownSecond = (long)Math.Floor(position);
        return true;
    }

    public void RejectSeek()
    {
        if (beforeSeek is { } old) (position, positionTime) = old;
        beforeSeek = null;
        Message = "Не удалось перемотать.";
    }
}
