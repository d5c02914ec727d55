/*
 * Keeps the focus timer for the notch window. It loads the timer from timer.json once, advances it
 * on every frame, and draws it in two places: the small remaining-time text in the compact notch,
 * and the full tab with dial, rolling clock, presets, a minutes box and control buttons.
 * StartTimer and CompactTimer must run before TimerFrame, because the timer, alert and
 * compactTimer fields start as null. Every user action goes through ChangeTimer, which saves and
 * redraws, so the tab is rebuilt whenever the status changes. Between those rebuilds the dial and
 * clock are only refreshed through ShowTimerFace. When a session completes, whether on a frame or
 * at load, the next phase is selected and saved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Notchbox.Core;

namespace Notchbox.Windows;

/// <summary>
/// The focus timer tab, its bell and the remaining time in the notch.
/// </summary>
internal sealed partial class NotchWindow
{
    private const string TimerFile = "timer.json";
    /// <summary>
    /// Each preset becomes a chip that selects its length and phase. A chip is drawn as selected
    /// only when both the seconds and the phase match the current selection.
    /// </summary>
    private static readonly (int Seconds, TimerPhase Phase, string Title)[] TimerPresets =
        [(25 * 60, TimerPhase.Focus, "25 мин · фокус"), (5 * 60, TimerPhase.ShortBreak, "5 мин · перерыв"), (15 * 60, TimerPhase.LongBreak, "15 мин · длинный перерыв")];

    /// <summary>
    /// Set by StartTimer; every other method here reads it without a null check.
    /// </summary>
    private FocusTimer timer = null!;
    private ITimerAlert alert = null!;
    /// <summary>
    /// Assigned in CompactTimer. ShowTimerFace writes to it on every frame, so CompactTimer must
    /// have run first.
    /// </summary>
    private TextBlock compactTimer = null!;
    // The face of the timer tab, updated on every frame rather than built again.
    private RollingClock? rollingClock;
    /// <summary>
    /// Null until TimerView first builds the tab. Each rebuild replaces it and rollingClock, so
    /// ShowTimerFace always drives the ones currently shown.
    /// </summary>
    private TimerDial? dial;

    private void StartTimer()
    {
        // A missing or unreadable file yields a fresh timer from the factory rather than an
        // exception.
        timer = store.Load(TimerFile, () => new FocusTimer());
        // A loaded timer that fails its own check is replaced by the default rather than repaired.
        if (!timer.IsValid) timer = new FocusTimer();
        // A session that ended while the program was closed counts, without a bell.
        if (timer.CompleteIfNeeded(DateTime.UtcNow))
        {
            // Moves the selection on from the session that just ended, for example to a long break
            // after every fourth focus. Saving means the finish is not counted again on the next
            // start.
            timer.SelectNext();
            SaveTimer();
        }
        var bell = new TimerAlert();
        alert = bell;
        owned.Add(bell);
    }

    private void SaveTimer() => store.Save(TimerFile, LocalStore.Snapshot(timer));

    private void TimerFrame()
    {
        var now = DateTime.UtcNow;
        // Only a running timer can finish; a paused one keeps its remaining time fixed.
        if (timer.Status == TimerStatus.Running)
        {
            // Other apps are quiet before the bell rings.
            if (timer.Remaining(now) <= 2) alert.Prepare();
            // True only on the frame where the session ends. That frame rings the bell, picks the
            // next phase, saves, and calls ShowTabIf(2).
            if (timer.CompleteIfNeeded(now))
            {
                alert.Play();
                timer.SelectNext();
                SaveTimer();
                ShowTabIf(2);
            }
        }
        // The face is refreshed even when the timer is not running, so pause and reset show at
        // once.
        ShowTimerFace(now);
    }

    private void ShowTimerFace(DateTime now)
    {
        // Format rounds fractions up, so 0.2 seconds still shows 00:01.
        var seconds = timer.Remaining(now);
        var remaining = FocusTimer.Format(seconds);
        var active = timer.Status is TimerStatus.Running or TimerStatus.Paused;
        // When the timer is idle or finished, the compact text is emptied and collapsed so it
        // takes no room in the notch.
        compactTimer.Text = active ? remaining : "";
        compactTimer.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        rollingClock?.Update(remaining, Ui.AnimationsEnabled);
        // This is the share of the session still left. For example, 1490 of 1500 seconds gives
        // about 0.993, and a timer that is not active shows a full dial.
        if (dial is not null) dial.Fraction = active ? seconds / timer.ActiveSeconds : 1;
    }

    private UIElement CompactTimer()
    {
        // Starts empty and collapsed; ShowTimerFace fills it in and shows it.
        compactTimer = Ui.SemiBold("", 12, Ui.Foreground);
        compactTimer.Margin = new Thickness(6, 0, 6, 0);
        compactTimer.Visibility = Visibility.Collapsed;
        return compactTimer;
    }

    private UIElement TimerView()
    {
        var view = new StackPanel();
        // While a session runs or is paused, the caption names that session; otherwise it names
        // the phase selected to run next.
        var phase = timer.Status is TimerStatus.Running or TimerStatus.Paused ? timer.ActivePhase : timer.SelectionPhase;
        var caption = new TrackedText(phase switch
        {
            TimerPhase.Focus => "ФОКУС",
            TimerPhase.ShortBreak => "ПЕРЕРЫВ",
            _ => "ДЛИННЫЙ ПЕРЕРЫВ"
        }, 11, 2.5, Ui.Muted) { HorizontalAlignment = HorizontalAlignment.Center };
        view.Children.Add(caption);
        dial = new TimerDial();
        rollingClock = new RollingClock { VerticalAlignment = VerticalAlignment.Center };
        var face = new Grid { Width = 220, Height = 220, Margin = new Thickness(0, 6, 0, 6) };
        face.Children.Add(dial);
        face.Children.Add(rollingClock);
        view.Children.Add(face);
        // Fills the new dial and clock at once so they are not blank until the next frame.
        ShowTimerFace(DateTime.UtcNow);

        var presets = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var preset in TimerPresets)
        {
            // The time argument is ignored. Passing false keeps a pending bell, so changing the
            // selection mid-session does not silence it.
            var chip = Ui.Chip(preset.Title, () => ChangeTimer(_ => timer.Select(preset.Seconds, preset.Phase), false),
                timer.SelectionSeconds == preset.Seconds && timer.SelectionPhase == preset.Phase);
            chip.Margin = new Thickness(3);
            presets.Children.Add(chip);
        }
        view.Children.Add(presets);

        var minutes = Ui.Input("", 70);
        minutes.ToolTip = "Минуты";
        var apply = Ui.Button("Задать минуты", () =>
        {
            // Text that does not parse only shows a notice and leaves the timer unchanged.
            if (!int.TryParse(minutes.Text.Trim(), out var value)) { Notice("Введите целое число минут."); return; }
            // Select clamps the length; the product is kept within int first.
            ChangeTimer(_ => timer.Select((int)Math.Max(0, Math.Min(value * 60L, int.MaxValue)), timer.SelectionPhase), false);
        });
        apply.Margin = new Thickness(6, 0, 0, 0);
        var custom = Ui.Row(minutes, apply);
        custom.HorizontalAlignment = HorizontalAlignment.Center;
        custom.Margin = new Thickness(0, 6, 0, 10);
        view.Children.Add(custom);

        // Running shows Pause and Reset, and Paused shows Continue and Reset. Idle and Finished
        // both fall to Start. Resume passes false, so continuing does not cancel a pending bell.
        var buttons = timer.Status switch
        {
            TimerStatus.Running => Ui.Row(Ui.Button("Пауза", () => ChangeTimer(timer.Pause), true), ResetButton()),
            TimerStatus.Paused => Ui.Row(Ui.Button("Продолжить", () => ChangeTimer(timer.Resume, false), true), ResetButton()),
            _ => Ui.Row(Ui.Button("Старт", () => ChangeTimer(timer.Start), true))
        };
        buttons.HorizontalAlignment = HorizontalAlignment.Center;
        view.Children.Add(buttons);
        var done = Ui.Text($"Завершено сессий фокуса: {timer.CompletedFocusSessions}", 11, Ui.Muted);
        done.HorizontalAlignment = HorizontalAlignment.Center;
        done.Margin = new Thickness(0, 10, 0, 0);
        view.Children.Add(done);
        return view;
    }

    private Button ResetButton()
    {
        // Reset takes no time, so the lambda discards the one ChangeTimer passes in.
        var reset = Ui.Button("Сброс", () => ChangeTimer(_ => timer.Reset()));
        reset.Margin = new Thickness(8, 0, 0, 0);
        return reset;
    }

    /// <summary>
    /// Applies a change, saves it and redraws the tab. Start, Pause and Reset cancel a pending
    /// bell first.
    /// </summary>
    private void ChangeTimer(Action<DateTime> change, bool cancelAlert = true)
    {
        if (cancelAlert) alert.Cancel();
        // The change and the save that follows both rest on this single reading of the clock.
        change(DateTime.UtcNow);
        SaveTimer();
        ShowContent();
    }
}
