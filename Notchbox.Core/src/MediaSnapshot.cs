/*
 * Holds the now-playing media state as plain settable values, including which controls are
 * available and the playback position.
 */
using System;

namespace Notchbox.Core;

public sealed class MediaSnapshot
{
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    /// <summary>
    /// Joins the track fields with NUL characters, so values like "ab" + "c" and "a" + "bc" stay
    /// distinct. Position and play state do not change it.
    /// </summary>
    public string Identity => Source + "\0" + Title + "\0" + Artist + "\0" + Album;
    public string Source { get; set; } = "";
    public byte[]? Artwork { get; set; }
    public bool IsPlaying { get; set; }
    public bool CanToggle { get; set; }
    public bool CanPrevious { get; set; }
    public bool CanNext { get; set; }
    public bool CanSeek { get; set; }
    public TimeSpan Position { get; set; }
    public TimeSpan Duration { get; set; }
    public double PlaybackRate { get; set; } = 1;
}
