/*
 * Tracks what a system media player is playing and sends it transport and seek commands. On
 * Windows 10 build 17763 or later it tries to load a modern source from an optional assembly next
 * to the executable. Each refresh reads that source first and falls back to a legacy source.
 * Readings feed a MediaPlaybackState, which backs Current, IsLoading and Message, while active
 * remembers which source produced the reading so commands go back to it. Changed tells listeners
 * to re-read state, Notice carries user-facing messages, and the disposed flag makes awaits that
 * finish after Dispose drop their results.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using Notchbox.Core;

namespace Notchbox.Windows
{
    sealed class MediaService : IDisposable
    {
        /// <summary>
        /// Windows virtual-key codes for the play/pause, next-track and previous-track media keys,
        /// used when no source can take a command.
        /// </summary>
        const ushort VkMediaPlayPause = 0xB3, VkMediaNextTrack = 0xB0, VkMediaPrevTrack = 0xB1;

        public MediaSnapshot Current { get { return playback.Current; } }
        public bool Modern { get { return source != null; } }
        public bool IsLoading { get { return playback.IsLoading; } }
        public bool IsSending { get; private set; }
        public string Message { get { return playback.Message; } }

        IMediaSource source, active;
        readonly MediaPlaybackState playback = new MediaPlaybackState();
        readonly IMediaSource legacy = new WindowsMediaPlayerSource();
        bool refreshing, disposed;
        public event Action Changed;
        public event Action<string> Notice;
        public MediaService()
        {
            Version version = Environment.OSVersion.Version;
            // Below Windows 10 build 17763 no modern source is attempted, so the legacy source is
            // the only one read.
            if (version.Major < 10 || version.Build < 17763) return;
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notchbox.Media.Windows10.dll");
                // A missing assembly is not an error; the service then runs without the modern
                // source.
                if (File.Exists(path))
                {
                    Assembly modern = Assembly.LoadFrom(path);
                    // With throwOnError set to true, a missing type becomes a TypeLoadException,
                    // which the filter below logs.
                    Type type = modern.GetType("Notchbox.Media.Windows10.SystemMediaSource", true);
                    source = (IMediaSource)Activator.CreateInstance(type);
                }
            }
            catch (Exception e) when (e is FileLoadException || e is TypeLoadException || e is TargetInvocationException || e is BadImageFormatException || e is FileNotFoundException)
            {
                Log.Write(e);
            }
        }
        public double PositionAt(DateTime now) { return playback.PositionAt(now); }
        public void Advance()
        {
            // Events are raised only when the playback state reports a change at this moment.
            if (disposed || !playback.Advance(DateTime.UtcNow)) return;
            if (Changed != null) Changed();
            if (playback.Message != null && Notice != null) Notice(playback.Message);
        }

        public async Task RefreshAsync()
        {
            // The refreshing flag drops a call made while another refresh is still awaiting, so
            // two reads never overlap.
            if (disposed || refreshing) return;
            refreshing = true;
            try
            {
                MediaSnapshot read = null;
                IMediaSource readSource = null;
                if (source != null)
                {
                    read = await TryRead(source);
                    if (read != null) readSource = source;
                }
                // Falls back to the legacy source when there is no modern source or when its read
                // failed or returned nothing.
                if (read == null)
                {
                    read = await TryRead(legacy);
                    if (read != null) readSource = legacy;
                }
                // A Dispose that happened during the reads discards the result.
                if (disposed) return;
                playback.Receive(read, DateTime.UtcNow);
                // After a failed read the previous target is kept while playback still has a
                // current item, and cleared once nothing is current.
                if (read != null) active = readSource;
                else if (Current == null) active = null;
                if (Changed != null) Changed();
            }
            finally { refreshing = false; }
        }
        /// <summary>
        /// Turns any exception from a source into a logged null, so a failing source just leads to
        /// the fallback.
        /// </summary>
        static async Task<MediaSnapshot> TryRead(IMediaSource mediaSource)
        {
            try { return await mediaSource.ReadAsync(); }
            catch (Exception e) { Log.Write(e); return null; }
        }
        /// <summary>
        /// Ignored while another command or seek runs or while loading. With a known target and a
        /// current item the command goes to that source; otherwise a media key is sent: Play maps
        /// to play/pause, Next to next track and any other command to previous track. A refresh
        /// follows so the state reflects the result.
        /// </summary>
        public async Task SendAsync(MediaCommand command)
        {
            if (disposed || IsSending || IsLoading) return;
            IsSending = true;
            if (Changed != null) Changed();
            try
            {
                IMediaSource target = active;
                bool sent = target != null && Current != null
                    ? await target.SendAsync(command)
                    : Native.SendMediaKey(command == MediaCommand.Play ? VkMediaPlayPause : command == MediaCommand.Next ? VkMediaNextTrack : VkMediaPrevTrack);
                if (!sent && !disposed && Notice != null) Notice("Плеер не выполнил команду.");
                await RefreshAsync();
            }
            catch (Exception e)
            {
                Log.Write(e);
                if (!disposed && Notice != null) Notice("Плеер недоступен.");
            }
            finally { IsSending = false; if (!disposed && Changed != null) Changed(); }
        }

        /// <summary>
        /// When PreviewSeek returns false nothing is sent. The target is captured before any await
        /// because the refresh below may change active.
        /// </summary>
        public async Task SeekAsync(TimeSpan position, string expectedIdentity)
        {
            if (disposed || IsSending || active == null || !playback.PreviewSeek(position.TotalSeconds, expectedIdentity, DateTime.UtcNow)) return;
            IMediaSource target = active;
            IsSending = true;
            if (Changed != null) Changed();
            try
            {
                // A refusal is rolled back only if the same item, by Identity, is still current,
                // so a track change during the await is left alone.
                if (!await target.SeekAsync(position) && !disposed && Current?.Identity == expectedIdentity)
                {
                    playback.RejectSeek();
                    if (Notice != null) Notice(playback.Message);
                }
                await RefreshAsync();
            }
            catch (Exception e)
            {
                Log.Write(e);
                if (!disposed && Current?.Identity == expectedIdentity)
                {
                    playback.RejectSeek();
                    if (Notice != null) Notice(playback.Message);
                }
            }
            finally { IsSending = false; if (!disposed && Changed != null) Changed(); }
        }
        /// <summary>
        /// Sets disposed before disposing the sources, so awaits still running see the flag when
        /// they resume.
        /// </summary>
        public void Dispose() { disposed = true; if (source != null) source.Dispose(); legacy.Dispose(); }
    }
}
