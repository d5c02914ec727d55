using System;
using System.Threading.Tasks;

namespace Notchbox.Core;

/// <summary>
/// A player that MediaService reads and commands. The optional media assembly implements it too,
/// so it lives here rather than in the Windows program.
/// </summary>
public interface IMediaSource : IDisposable
{
    /// <summary>
    /// Null when the source has nothing playing.
    /// </summary>
    Task<MediaSnapshot?> ReadAsync();
    /// <summary>
    /// Returns whether the player took the command.
    /// </summary>
    Task<bool> SendAsync(MediaCommand command);
    Task<bool> SeekAsync(TimeSpan position);
}

/// <summary>
/// Play toggles between playing and paused.
/// </summary>
public enum MediaCommand { Play, Previous, Next }
