/*
 * Tests four pieces of state: hover open and close timing, hiding of the compact notch, media
 * position estimated from a snapshot and the clock, and CPU usage from tick counts. Times are
 * plain seconds, or offsets from a fixed Now, so every expected value is exact.
 */
using System;
using Notchbox.Core;
using Xunit;

namespace Notchbox.Tests;

public class NotchAndMediaTests
{
    static readonly DateTime Now = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// A seekable 100-second song; only the position and the playing flag vary.
    /// </summary>
    static MediaSnapshot Song(double position = 10, bool playing = true) => new()
    {
        Title = "Song", Source = "Player", IsPlaying = playing, CanSeek = true,
        Position = TimeSpan.FromSeconds(position), Duration = TimeSpan.FromSeconds(100)
    };

    [Fact]
    public void HoverOpensAfterRestingAndClosesAfterLeaving()
    {
        var hover = new HoverState();
        // A true return marks the moment the state opens or closes. Resting over it opens it at
        // 0.3 seconds but not at 0.29.
        Assert.False(hover.Update(true, false, 0));
        Assert.False(hover.Update(true, false, 0.29));
        Assert.True(hover.Update(true, false, 0.3));
        Assert.False(hover.Update(false, false, 1));
        // The second flag holds it open. The close countdown restarts when the flag clears at 2.1,
        // and 0.6 seconds later, at 2.7, it closes.
        Assert.False(hover.Update(false, true, 2));
        Assert.False(hover.Update(false, false, 2.1));
        Assert.True(hover.Update(false, false, 2.7));
        Assert.False(hover.IsOpen);
    }

    [Fact]
    public void HoverStaysClosedUnderThePointerUntilItLeaves()
    {
        var hover = new HoverState();
        // Opened without the pointer, it does not close by itself, even five seconds later.
        hover.Open(false);
        Assert.False(hover.Update(false, false, 0));
        Assert.False(hover.Update(false, false, 5));
        hover.Close();
        // Closed while under the pointer, it will not reopen until the pointer leaves at 8 and
        // rests again from 9 to 9.3.
        Assert.False(hover.Update(true, false, 6));
        Assert.False(hover.Update(true, false, 7));
        hover.Update(false, false, 8);
        hover.Update(true, false, 9);
        Assert.True(hover.Update(true, false, 9.3));
    }

    [Fact]
    public void NotchHidesBesideItAndComesBackAfterTheDelay()
    {
        var visibility = new CompactVisibility();
        // Each true return marks a change. It hides at 0 and shows again at 1.2, 0.2 seconds after
        // the first flag clears at 1. It hides again at 2, and the fourth flag brings it back at
        // once at 2.1.
        Assert.False(visibility.Update(true, true, false, false, 0));
        Assert.True(visibility.Update(true, false, false, false, 0));
        Assert.False(visibility.Update(true, true, false, false, 0.1));
        Assert.False(visibility.Update(false, false, false, false, 1));
        Assert.True(visibility.Update(false, false, false, false, 1.2));
        visibility.Update(true, false, false, false, 2);
        Assert.True(visibility.Update(true, false, false, true, 2.1));
        Assert.False(visibility.IsHidden);
    }

    [Fact]
    public void PositionMovesWithTheClockWithinTheDuration()
    {
        var playback = new MediaPlaybackState();
        // Until the first snapshot arrives it is loading, and the position reads 0.
        Assert.True(playback.IsLoading);
        Assert.Equal(0, playback.PositionAt(Now));
        playback.Receive(Song(), Now);
        Assert.False(playback.IsLoading);
        // While playing, the position runs with the clock: 10 + 5 = 15, capped at the 100-second
        // duration.
        Assert.Equal(15, playback.PositionAt(Now.AddSeconds(5)));
        Assert.Equal(100, playback.PositionAt(Now.AddHours(1)));
        // Advance is false after half a second and true after a full second.
        Assert.False(playback.Advance(Now.AddSeconds(0.5)));
        Assert.True(playback.Advance(Now.AddSeconds(1)));
        playback.Receive(Song(30, playing: false), Now);
        // A paused snapshot stays at 30 however much time passes, and Advance stays false.
        Assert.Equal(30, playback.PositionAt(Now.AddSeconds(9)));
        Assert.False(playback.Advance(Now.AddSeconds(9)));
    }

    [Fact]
    public void AMissedReadHoldsTheSnapshotUntilItGoesStale()
    {
        var playback = new MediaPlaybackState();
        playback.Receive(Song(), Now);
        // A missed read keeps the last snapshot until HoldTime. After that the snapshot is dropped
        // with a message, and by ten seconds the message is cleared too.
        playback.Receive(null, Now.AddSeconds(1));
        Assert.NotNull(playback.Current);
        Assert.True(playback.Advance(Now.AddSeconds(1)));
        Assert.True(playback.Advance(Now + MediaPlaybackState.HoldTime));
        Assert.Null(playback.Current);
        Assert.NotNull(playback.Message);
        Assert.False(playback.Advance(Now.AddSeconds(10)));
        Assert.Null(playback.Message);
    }

    [Fact]
    public void ARejectedSeekPutsTheOldPositionBack()
    {
        var playback = new MediaPlaybackState();
        // Seeking is refused with no snapshot yet, or when the identity does not match the current
        // one.
        Assert.False(playback.PreviewSeek(50, Song().Identity, Now));
        playback.Receive(Song(), Now);
        Assert.False(playback.PreviewSeek(50, "another", Now));
        // A seek past the end is accepted but capped at the 100-second duration.
        Assert.True(playback.PreviewSeek(500, playback.Current!.Identity, Now));
        Assert.Equal(100, playback.PositionAt(Now));
        playback.RejectSeek();
        // After the rejection, the old position resumes, 10 + 2 = 12, with a message.
        Assert.Equal(12, playback.PositionAt(Now.AddSeconds(2)));
        Assert.NotNull(playback.Message);
        var fixedStream = Song();
        fixedStream.CanSeek = false;
        // A new snapshot clears the message, and one that cannot seek refuses previews.
        playback.Receive(fixedStream, Now);
        Assert.Null(playback.Message);
        Assert.False(playback.PreviewSeek(50, fixedStream.Identity, Now));
    }

    [Fact]
    public void UsageIsTheBusyShareOfKernelAndUserTime()
    {
        // 100 ticks passed: kernel 60 of which idle 40, user 40, so 60 were busy.
        Assert.Equal(60, SystemMetrics.Usage(140, 160, 140, 100, 100, 100));
        // If no ticks passed, there is no reading.
        Assert.Null(SystemMetrics.Usage(100, 100, 100, 100, 100, 100));
        // If the idle count went backwards, from 100 to 90, there is no reading.
        Assert.Null(SystemMetrics.Usage(90, 200, 200, 100, 100, 100));
        // Idle 100 exceeds the elapsed 50 of kernel plus user time, so usage is clamped to 0.
        Assert.Equal(0, SystemMetrics.Usage(200, 150, 100, 100, 100, 100));
    }
}
