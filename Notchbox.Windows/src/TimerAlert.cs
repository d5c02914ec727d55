/*
 * Plays a short synthesized bell for a timer and lowers other applications' audio on the default
 * playback device, then puts their volumes back. Prepare records each eligible session's volume
 * and a ducked level, saves that list to a JSON file in the log folder, and only then lowers the
 * sessions. Restore raises a session again only while it still sits at the ducked level, then
 * rewrites or deletes the file. Play and Cancel share a cancellation source and a generation
 * counter, so only the latest playback's completion restores volumes. Saved entries from a run
 * that ended before restoring are applied at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;

namespace Notchbox.Windows
{
    internal sealed class TimerAlert : Notchbox.Core.ITimerAlert, IDisposable
    {
        /// <summary>
        /// One session's saved state: its volume before ducking, the level it was lowered to (30%
        /// of that, so 0.5 becomes 0.15), and the session and device identifiers used to find it
        /// again.
        /// </summary>
        [DataContract]
        private sealed class VolumeBackup { [DataMember] public float Original; [DataMember] public float Ducked; [DataMember] public string Session = ""; [DataMember] public string Device = ""; }

        private readonly List<VolumeBackup> backups = new List<VolumeBackup>();
        private static string BackupPath { get { return Path.Combine(Log.Folder, "audio-restore.json"); } }
        private readonly SoundPlayer player; private readonly MemoryStream tone = CreateBell(); private CancellationTokenSource playback;
        private bool prepared;
        /// <summary>
        /// Bumped by each Play and Cancel; a playback task restores volumes only if its own number
        /// is still current.
        /// </summary>
        private int generation;
        public TimerAlert() { player = new SoundPlayer(tone); RestoreInterrupted(); }
        public void Prepare()
        {
            // Stops a second duck from recording already-lowered volumes as originals; Restore
            // clears the flag.
            if (prepared) return;
            prepared = true;
            try{
                string deviceId;
                using (var enumerator = new MMDeviceEnumerator())
                    using (var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) deviceId = device.ID;
                WithSessions(s => { if (s.GetProcessID != System.Diagnostics.Process.GetCurrentProcess().Id && !s.IsSystemSoundsSession && !s.SimpleAudioVolume.Mute) { var volume=s.SimpleAudioVolume.Volume; backups.Add(new VolumeBackup{Session=s.GetSessionInstanceIdentifier,Device=deviceId,Original=volume,Ducked=volume*.30f}); }}, deviceId);
                // The backup is on disk before any volume changes, so a run that stops midway can
                // still be undone by RestoreInterrupted at the next start.
                Directory.CreateDirectory(Log.Folder); using (var f = File.Create(BackupPath)) new DataContractJsonSerializer(typeof(List<VolumeBackup>)).WriteObject(f, backups);
                WithSessions(s => { var backup = backups.FirstOrDefault(v => v.Session == s.GetSessionInstanceIdentifier); if (backup != null) s.SimpleAudioVolume.Volume = backup.Ducked; }, deviceId);
            } catch (Exception e) when (Expected(e)) { Log.Write(e); Restore(); }
        }
        /// <summary>
        /// Prepare runs after the previous playback is cancelled, because Cancel restores and
        /// clears the prepared flag.
        /// </summary>
        public void Play() { if (playback != null) Cancel(); playback = new CancellationTokenSource(); Prepare(); _ = PlayAsync(playback.Token, ++generation); }
        private async Task PlayAsync(CancellationToken cancellation, int version)
        {
            // SoundPlayer.Play returns at once, so the delay keeps other audio ducked for 1.6
            // seconds, slightly longer than the 1.5-second tone.
            try { player.Play(); await Task.Delay(1600, cancellation); }
            catch (OperationCanceledException) { }
            catch (Exception e) when (Expected(e)) { Log.Write(e); SystemSounds.Exclamation.Play(); }
            finally { if (version == generation) { playback?.Dispose(); playback = null;Restore(); } }
        }
        public void Cancel()
        {
            // Raising generation first keeps the cancelled task's finally block from disposing the
            // new source or restoring a second time.
            if (!prepared && playback == null) return; generation++;
            playback?.Cancel(); playback?.Dispose(); playback = null; player.Stop();
            Restore();
        }
        private void RestoreInterrupted()
        {
            try {
                if (!File.Exists(BackupPath)) return;
                // Files of 64 KiB or more are ignored; entries read back are added to the list and
                // restored right away.
                using (var file = File.OpenRead(BackupPath)) { if (file.Length < 64 * 1024 && new DataContractJsonSerializer(typeof(List<VolumeBackup>)).ReadObject(file) is List<VolumeBackup> saved) backups.AddRange(saved); }
                Restore();
            } catch (Exception e) when (Expected(e)) { Log.Write(e); }
        }
        private void Restore()
        {
            foreach (var group in backups.GroupBy(v => v.Device).ToArray()) {
                try {
                    // A session goes back to its original volume only if it is within 0.005 of the
                    // ducked level, so a level the user changed in the meantime is kept.
                    WithSessions(s => { var backup = group.FirstOrDefault(v => v.Session == s.GetSessionInstanceIdentifier); if (backup != null && Math.Abs(s.SimpleAudioVolume.Volume - backup.Ducked) < .005f) s.SimpleAudioVolume.Volume = backup.Original; }, group.Key);
                    // Entries are dropped only after their device was handled without error;
                    // entries that failed stay and are written back to the file below.
                    foreach (var backup in group) backups.Remove(backup);
                } catch (Exception e) when (Expected(e)) { Log.Write(e); }
            }
            try { if (backups.Count == 0 && File.Exists(BackupPath)) File.Delete(BackupPath); else if (backups.Count > 0) using (var file = File.Create(BackupPath)) new DataContractJsonSerializer(typeof(List<VolumeBackup>)).WriteObject(file, backups); }
            catch (Exception e) when (Expected(e)) { Log.Write(e); }
            prepared = false;
        }
        private static void WithSessions(Action<AudioSessionControl> action, string deviceId)
        {
            using (var enumerator = new MMDeviceEnumerator())
                using (var device = enumerator.GetDevice(deviceId))
                {
                    // AudioSessionManager is not IDisposable in NAudio 2.2.1, so it takes no using.
                    var sessions = device.AudioSessionManager.Sessions;
                    // Each session object is disposed as soon as the action has run on it.
                    for (int i = 0; i < sessions.Count; i++) using (var session = sessions[i]) action(session);
                }
        }
        private static bool Expected(Exception e) { return e is System.Runtime.InteropServices.COMException || e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException || e is SerializationException || e is ArgumentException; }
        private static MemoryStream CreateBell()
        {
            const double seconds = 1.5, fundamental = 880, sampleRate = 22050;
            var stream = new MemoryStream(); var b = new BinaryWriter(stream);
            // 1.5 s at 22050 Hz gives 33075 mono 16-bit samples, which is 66150 data bytes; the
            // RIFF size adds the 36 header bytes that follow it.
            b.Write(Encoding.ASCII.GetBytes("RIFF")); b.Write((int)(36 + seconds * sampleRate * 2));
            b.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); b.Write(16); b.Write((short)1); b.Write((short)1); b.Write((int)sampleRate); b.Write((int)(sampleRate * 2)); b.Write((short)2); b.Write((short)16);
            b.Write(Encoding.ASCII.GetBytes("data")); b.Write((int)(seconds * sampleRate * 2));
            // Each sample mixes 880 Hz with 1320 Hz at weight 0.35 and divides by 1.35 so the peak
            // stays at 1. The envelope rises linearly over the first 10 ms and decays as exp(-3t),
            // to about 1% by the end, and the result is scaled to 80% of full range.
            for (int i = 0; i < seconds * sampleRate; i++) { double t = i/sampleRate, env = Math.Min(1,t*100)*Math.Exp(-3*t); double wave = (Math.Sin(2*Math.PI*fundamental*t)+.35*Math.Sin(2*Math.PI*fundamental*1.5*t))/1.35; b.Write((short)(wave*env*.8*short.MaxValue)); }
            b.Flush(); stream.Position = 0; return stream;
        }
        public void Dispose() { Cancel(); playback?.Dispose(); player.Dispose(); tone.Dispose(); }
    }
}
