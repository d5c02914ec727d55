using System;
using System.Threading.Tasks;
using Notchbox.Core;

namespace Notchbox.Windows;

/// <summary>
/// The legacy player, Windows Media Player, found by its top-level window. It tells only the
/// track in its window title, takes play/pause, previous and next as app commands and cannot seek.
/// </summary>
internal sealed class WindowsMediaPlayerSource : IMediaSource
{
    private const string Player = "Windows Media Player";

    public Task<MediaSnapshot?> ReadAsync()
    {
        var window = Native.FindWindow("WMPlayerApp", null);
        if (window == IntPtr.Zero) return Task.FromResult<MediaSnapshot?>(null);
        // A title that is only the player's name names no track; "Track - Windows Media Player"
        // does.
        var title = Native.WindowText(window);
        if (title.EndsWith(" - " + Player, StringComparison.Ordinal)) title = title.Substring(0, title.Length - Player.Length - 3);
        else if (title == Player) title = "";
        return Task.FromResult<MediaSnapshot?>(new MediaSnapshot
        {
            Source = Player, Title = title.Trim(), CanToggle = true, CanPrevious = true, CanNext = true, CanSeek = false
        });
    }

    public Task<bool> SendAsync(MediaCommand command)
    {
        const int PlayPause = 14, NextTrack = 11, PreviousTrack = 12;
        var window = Native.FindWindow("WMPlayerApp", null);
        var code = command == MediaCommand.Play ? PlayPause : command == MediaCommand.Next ? NextTrack : PreviousTrack;
        // WM_APPCOMMAND carries the command in the high word of lParam.
        return Task.FromResult(window != IntPtr.Zero &&
            Native.PostMessage(window, Native.WmAppCommand, window, new IntPtr(code << 16)));
    }

    public Task<bool> SeekAsync(TimeSpan position) => Task.FromResult(false);

    public void Dispose() { }
}
