/*
 * Tests FocusTimer arithmetic: paused time, completion counting, choice of the next phase, and
 * formatting. Also tests AppSettings validation, normalization, and defaults kept for members
 * missing from saved JSON. A fixed start time keeps every expected number exact.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Notchbox.Core;
using Xunit;

namespace Notchbox.Tests;

public class TimerAndSettingsTests
{
    static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void PausedTimeDoesNotCount()
    {
        var timer = new FocusTimer();
        timer.Start(Start);
        // The default session is 1500 seconds, so after 10 seconds 1490 remain.
        Assert.Equal(1490, timer.Remaining(Start.AddSeconds(10)));
        timer.Pause(Start.AddSeconds(10));
        Assert.Equal(TimerStatus.Paused, timer.Status);
        Assert.Equal(1490, timer.Remaining(Start.AddHours(1)));
        // Resumed at 100 seconds, it runs 10 more seconds and reaches 1480; the 90 paused seconds
        // do not count.
        timer.Resume(Start.AddSeconds(100));
        Assert.Equal(1480, timer.Remaining(Start.AddSeconds(110)));
        timer.Reset();
        Assert.Equal(TimerStatus.Idle, timer.Status);
        // Reset restores the full 1500 seconds.
        Assert.Equal(1500, timer.Remaining(Start));
    }

    [Fact]
    public void OnlyFocusCompletionsCountAndEveryFourthEarnsTheLongBreak()
    {
        var timer = new FocusTimer();
        timer.Select(60, TimerPhase.ShortBreak);
        timer.Start(Start);
        // A 60-second break completes at 60 seconds, not 59, and does not add to the focus count.
        Assert.False(timer.CompleteIfNeeded(Start.AddSeconds(59)));
        Assert.True(timer.CompleteIfNeeded(Start.AddSeconds(60)));
        Assert.Equal(0, timer.CompletedFocusSessions);
        timer.SelectNext();
        // After a break, the next selection is a 1500-second focus.
        Assert.Equal((1500, TimerPhase.Focus), (timer.SelectionSeconds, timer.SelectionPhase));
        for (var session = 1; session <= 4; session++)
        {
            timer.Select(60, TimerPhase.Focus);
            timer.Start(Start);
            // Pausing after the 60 seconds are up finishes the session instead of pausing it.
            timer.Pause(Start.AddSeconds(61));
            Assert.Equal(TimerStatus.Finished, timer.Status);
            timer.SelectNext();
            // The fourth focus earns a 900-second long break; the others earn 300-second short
            // breaks.
            Assert.Equal(session == 4 ? (900, TimerPhase.LongBreak) : (300, TimerPhase.ShortBreak), (timer.SelectionSeconds, timer.SelectionPhase));
        }
        Assert.Equal(4, timer.CompletedFocusSessions);
    }

    [Fact]
    public void FormatRoundsUpAndShowsHours()
    {
        // Fractions round up, and negative values show as zero. Hours appear only from 3600
        // seconds: 3725 is 1 hour, 2 minutes, 5 seconds.
        Assert.Equal("00:01", FocusTimer.Format(0.2));
        Assert.Equal("00:00", FocusTimer.Format(-5));
        Assert.Equal("59:59", FocusTimer.Format(3599));
        Assert.Equal("01:02:05", FocusTimer.Format(3725));
    }

    [Fact]
    public void ValidateReturnsTheFirstMessage()
    {
        Assert.Null(new AppSettings().Validate());
        // Width is checked before height, so only the width message comes back although the height
        // is also out of range.
        Assert.Equal("Ширина: число от 80 до 420.", new AppSettings { NotchWidth = 500, NotchHeight = 10 }.Validate());
        Assert.Equal("Высота: число от 24 до 64.", new AppSettings { NotchHeight = 65 }.Validate());
        Assert.Equal("Смещение: число от −2000 до 2000.", new AppSettings { Offset = -2001 }.Validate());
        // Modifier value 8 and key 0x40 are each rejected.
        Assert.NotNull(new AppSettings { HotkeyModifiers = 8 }.Validate());
        Assert.NotNull(new AppSettings { HotkeyKey = 0x40 }.Validate());
    }

    [Fact]
    public void NormalizeClampsAndFallsBack()
    {
        var settings = new AppSettings
        {
            NotchWidth = 10, NotchHeight = 100, Offset = 5000, SelectedTab = 7, Theme = "blue",
            ClipboardLayout = "tiles", ClipboardFilter = "x", Monitor = null!, HotkeyModifiers = 9, HotkeyKey = 0x41
        };
        settings.Normalize();
        // 10 rises to the minimum of 80, 100 falls to 64, 5000 falls to 2000, and tab 7 falls to
        // 2.
        Assert.Equal((80, 64, 2000, 2), (settings.NotchWidth, settings.NotchHeight, settings.Offset, settings.SelectedTab));
        // Unknown names fall back to defaults, and a null monitor becomes an empty string.
        Assert.Equal(("system", "grid", "all", ""), (settings.Theme, settings.ClipboardLayout, settings.ClipboardFilter, settings.Monitor));
        // Modifiers 9 are invalid, so both hotkey values are replaced by 3 and 0x56, even though
        // key 0x41 alone was acceptable.
        Assert.Equal((3u, 0x56u), (settings.HotkeyModifiers, settings.HotkeyKey));
    }

    [Fact]
    public void MembersMissingFromSavedJsonKeepTheirDefaults()
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"NotchWidth\":200}"));
        // The JSON holds only NotchWidth; every other member must come out at its default.
        var settings = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream)!;
        Assert.Equal(200, settings.NotchWidth);
        Assert.True(settings.CaptureScreenshots && settings.ShowDropZone && settings.ShowTrayIcon);
        Assert.Equal("", settings.ScreenshotFolder);
        // The default last update check falls in the year 2000.
        Assert.Equal(2000, settings.LastUpdateCheckUtc.Year);
    }
}
