/*
 * Runs a serializable focus and break countdown. The selected length and phase are kept apart from
 * the active run. Start copies the selection into the active fields and sets a deadline. While the
 * timer runs, the remaining time is worked out from that deadline, so no tick state needs saving.
 * The caller polls CompleteIfNeeded to move a run whose time is up to Finished and to count
 * finished focus sessions. SelectNext then picks the following phase.
 */
using System;
using System.Runtime.Serialization;

namespace Notchbox.Core;

[DataContract]
public sealed class FocusTimer
{
    public const int MaximumSeconds = 24 * 60 * 60;
    [DataMember] public int SelectionSeconds { get; private set; } = 25 * 60;
    [DataMember] public int ActiveSeconds { get; private set; } = 25 * 60;
    [DataMember] public double PausedSeconds { get; private set; } = 25 * 60;
    [DataMember] public TimerPhase SelectionPhase { get; private set; }
    [DataMember] public TimerPhase ActivePhase { get; private set; }
    [DataMember] public TimerStatus Status { get; private set; }
    [DataMember] public DateTime? DeadlineUtc { get; private set; }
    [DataMember] public int CompletedFocusSessions { get; private set; }

    /// <summary>
    /// While running, the result is clamped between zero and ActiveSeconds, so a deadline in the
    /// past gives 0, and a clock set back gives no more than the full length.
    /// </summary>
    public double Remaining(DateTime utcNow) => Status switch
    {
        TimerStatus.Running => Math.Min(ActiveSeconds, Math.Max(0, (DeadlineUtc!.Value - utcNow).TotalSeconds)),
        TimerStatus.Paused => PausedSeconds,
        TimerStatus.Finished => 0,
        _ => SelectionSeconds
    };

    public void Select(int seconds, TimerPhase phase)
    {
        // The length is clamped to between one second and one day. Choosing a new length after a
        // run has finished returns the timer to Idle with that selection.
        SelectionSeconds = Math.Max(1, Math.Min(MaximumSeconds, seconds));
        SelectionPhase = phase;
        if (Status == TimerStatus.Finished) Reset();
    }

    public void Start(DateTime utcNow)
    {
        ActiveSeconds = SelectionSeconds;
        ActivePhase = SelectionPhase;
        PausedSeconds = ActiveSeconds;
        DeadlineUtc = utcNow.AddSeconds(ActiveSeconds);
        Status = TimerStatus.Running;
    }

    public void Pause(DateTime utcNow)
    {
        // A run that has already reached its deadline is marked Finished instead of paused with
        // zero time left.
        if (Status != TimerStatus.Running || CompleteIfNeeded(utcNow)) return;
        PausedSeconds = Remaining(utcNow);
        DeadlineUtc = null;
        Status = TimerStatus.Paused;
    }

    public void Resume(DateTime utcNow)
    {
        if (Status != TimerStatus.Paused) return;
        // A new deadline is set from the stored remainder, so time spent paused is not counted.
        DeadlineUtc = utcNow.AddSeconds(PausedSeconds);
        Status = TimerStatus.Running;
    }

    public void Reset()
    {
        Status = TimerStatus.Idle;
        ActiveSeconds = SelectionSeconds;
        ActivePhase = SelectionPhase;
        DeadlineUtc = null;
        PausedSeconds = SelectionSeconds;
    }

    /// <summary>
    /// Returns true only on the call that moves the timer to Finished. Only focus runs raise the
    /// count, which stops at one million.
    /// </summary>
    public bool CompleteIfNeeded(DateTime utcNow)
    {
        if (Status != TimerStatus.Running || Remaining(utcNow) > 0) return false;
        Status = TimerStatus.Finished;
        DeadlineUtc = null;
        PausedSeconds = 0;
        if (ActivePhase == TimerPhase.Focus)
            CompletedFocusSessions = Math.Min(1_000_000, CompletedFocusSessions + 1);
        return true;
    }

    /// <summary>
    /// After a focus run, every fourth finished session leads to a 900-second long break and the
    /// others to a 300-second short break. After any break, a 1500-second focus run is selected.
    /// For example, once four sessions are done, 4 % 4 == 0 gives the long break.
    /// </summary>
    public void SelectNext()
    {
        var focus = ActivePhase == TimerPhase.Focus;
        Select(focus ? CompletedFocusSessions % 4 == 0 ? 900 : 300 : 1500,
            focus ? CompletedFocusSessions % 4 == 0 ? TimerPhase.LongBreak : TimerPhase.ShortBreak : TimerPhase.Focus);
    }

    /// <summary>
    /// Checks state loaded from storage, which may hold any values. In particular, a running timer
    /// must have a deadline, because Remaining dereferences it.
    /// </summary>
    public bool IsValid => SelectionSeconds is >= 1 and <= MaximumSeconds &&
        ActiveSeconds is >= 1 and <= MaximumSeconds && !double.IsNaN(PausedSeconds) && PausedSeconds >= 0 && PausedSeconds <= ActiveSeconds &&
        CompletedFocusSessions is >= 0 and <= 1_000_000 &&
        Enum.IsDefined(typeof(TimerStatus), Status) && Enum.IsDefined(typeof(TimerPhase), SelectionPhase) && Enum.IsDefined(typeof(TimerPhase), ActivePhase) &&
        (Status != TimerStatus.Running || DeadlineUtc is not null);
    /// <summary>
    /// Rounds up, so 0.2 seconds shows "00:01". One hour or more adds an hours field: 3661 gives
    /// "01:01:01", and 90 gives "01:30".
    /// </summary>
    public static string Format(double seconds) { var time = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds))); return time.TotalHours >= 1 ? $"{(int)time.TotalHours:00}:{time:mm\\:ss}" : time.ToString(@"mm\:ss"); }
}

/// <summary>
/// Focus comes first, so the default selection is a focus session.
/// </summary>
public enum TimerPhase { Focus, ShortBreak, LongBreak }

public enum TimerStatus { Idle, Running, Paused, Finished }
