/*
 * Persists named objects as JSON files in one data folder. Load reads the main file and falls back
 * to its .bak copy. When every existing copy of a name fails to read, that name is blocked, and
 * Save leaves its files alone for the rest of the session. Save queues writes on one task chain,
 * so they run in call order on the thread pool, and Flush waits for that chain. The gate lock
 * guards the chain and the recovered set, which Load and the background writes share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Notchbox.Windows
{
    sealed class LocalStore
    {
        readonly string folder;
        readonly Action<Exception> log;
        readonly object gate = new object();
        /// <summary>
        /// Names whose stored copies could not be read; Save skips them so the unreadable originals
        /// stay on disk.
        /// </summary>
        readonly HashSet<string> blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Names that Load served from the .bak file; the next Write for such a name moves the
        /// broken main file aside instead of overwriting the good backup.
        /// </summary>
        readonly HashSet<string> recovered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Tail of the write chain; each Save appends to it, so writes run one after another in
        /// call order.
        /// </summary>
        Task pending = Task.CompletedTask;
        public List<string> Warnings { get; } = new List<string>();

        public LocalStore(string folder = null, Action<Exception> log = null)
        {
            this.folder = folder ?? Log.Folder;
            this.log = log ?? Log.Write;
        }

        /// <summary>
        /// Raised on the thread-pool thread that runs Write, not on the thread that called Save.
        /// </summary>
        public event Action<string> WriteFailed;

        /// <summary>
        /// Tries the main file first, then name.bak; a missing file is skipped and does not count
        /// as a failure. Returns fallback() when neither yields a value, and also blocks the name
        /// if an existing file failed. DataPath runs outside the try, so an invalid name throws to
        /// the caller.
        /// </summary>
        public T Load<T>(string name, Func<T> fallback) where T : class
        {
            bool broken = false;
            foreach (string suffix in new[] { "", ".bak" })
            {
                string path = DataPath(name) + suffix;
                if (!File.Exists(path)) continue;
                try
                {
                    using (FileStream reader = File.OpenRead(path))
                    {
                        // Rejects files over 384 MiB (402,653,184 bytes) before deserializing
                        // them.
                        if (reader.Length > 384L * 1024 * 1024)
                            throw new SerializationException("Слишком большой файл данных.");
                        // A result of the wrong type becomes null through the as cast, so it
                        // counts as a failed read just like an empty one.
                        T value = Serializer<T>().ReadObject(reader) as T;
                        if (value == null) throw new SerializationException("Пустой файл данных.");
                        if (suffix.Length > 0) lock (gate) recovered.Add(name);
                        return value;
                    }
                }
                catch (Exception e) when (IsStorageError(e))
                {
                    broken = true;
                    log(e);
                }
            }
            if (broken) { blocked.Add(name); Warnings.Add("Не удалось прочитать " + name + ". Исходные файлы сохранены; изменения этого сеанса хранятся в памяти."); }
            return fallback();
        }

        /// <summary>
        /// Only queues the write and returns; the snapshot is serialized later on the pool, so pass
        /// an object that will not change meanwhile, such as a Snapshot copy. An invalid name
        /// throws here before anything is queued.
        /// </summary>
        public void Save<T>(string name, T snapshot)
        {
            string path = DataPath(name);
            lock (gate)
            {
                if (blocked.Contains(name)) return;
                // ContinueWith runs after the previous write whatever its outcome, so one failed
                // write does not stop the writes queued after it.
                pending = pending.ContinueWith(_ => Write(path, name, snapshot), TaskScheduler.Default);
            }
        }

        void Write<T>(string path, string name, T snapshot)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Writes to name.tmp and flushes it through to disk first, so an interrupted write
                // leaves the existing main file as it was.
                string staged = path + ".tmp";
                using (FileStream stream = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    Serializer<T>().WriteObject(stream, snapshot);
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    bool preserve;
                    // Load adds to the set on the UI thread while this runs in the background.
                    lock (gate) preserve = recovered.Contains(name);
                    // Normally the old main file becomes name.bak; after a recovery from .bak it
                    // goes to name.unreadable- plus 32 hex digits, so the good backup is kept.
                    string backup = preserve ? path + ".unreadable-" + Guid.NewGuid().ToString("N") : path + ".bak";
                    File.Replace(staged, path, backup);
                }
                else File.Move(staged, path);
                // Either way the main file is good again, so the next write backs it up as usual.
                lock (gate) recovered.Remove(name);
            }
            catch (Exception e) when (IsStorageError(e))
            {
                // Storage errors are logged and reported through WriteFailed, and the chain moves
                // on to the next queued write.
                log(e);
                if (WriteFailed != null) WriteFailed("Не удалось сохранить " + name + ". Проверьте доступ к папке данных.");
            }
        }

        /// <summary>
        /// Waits only for the writes queued when it is called; a Save made meanwhile extends a
        /// chain this call does not wait for.
        /// </summary>
        public void Flush()
        {
            Task work;
            lock (gate) work = pending;
            work.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Accepts only a bare file name: "notes.json" passes, but "..", "sub\notes.json" or "C:\x"
        /// fail, because Path.GetFileName drops the directory part and no longer equals the input.
        /// </summary>
        string DataPath(string name)
        {
            if (String.IsNullOrWhiteSpace(name) || name == "." || name == ".." || Path.GetFileName(name) != name)
                throw new ArgumentException("Ожидается имя файла данных.", "name");
            return Path.Combine(folder, name);
        }
        static DataContractJsonSerializer Serializer<T>()
        {
            // Builds a new serializer on each call; MaxItemsInObjectGraph is set to Int32.MaxValue
            // so large object graphs do not hit the default item limit.
            return new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = Int32.MaxValue });
        }
        /// <summary>
        /// The failures that Load and Write log and recover from; any other exception type
        /// propagates.
        /// </summary>
        static bool IsStorageError(Exception error)
        {
            return error is IOException || error is SerializationException || error is UnauthorizedAccessException || error is ArgumentException;
        }

        /// <summary>
        /// Deep-copies value through a JSON round trip with the same serializer and returns the new
        /// object graph that deserialization builds.
        /// </summary>
        public static T Snapshot<T>(T value)
        {
            DataContractJsonSerializer serializer = Serializer<T>();
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }
    }
}
