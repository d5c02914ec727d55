/*
 * Finds music players installed on this machine and launches them. FindInstalled checks a fixed
 * set of four desktop players through the App Paths registry keys and known install folders.
 * FindInstalledAsync runs that on the thread pool and, on Windows 10 build 17763 or later, adds
 * packaged apps reported by an optional assembly loaded through reflection. Each result is a
 * MusicApplication whose Path is either an executable path or a shell:AppsFolder reference to a
 * packaged app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Notchbox.Core;

namespace Notchbox.Windows
{
    sealed class MusicApplication
    {
        public string Name { get; }
        public string Path { get; }
        /// <summary>
        /// Caption for the launch command; one name is swapped for a different grammatical form,
        /// and every other name is used as is.
        /// </summary>
        public string OpenTitle { get { return "Открыть " + (Name == "Яндекс Музыка" ? "Яндекс Музыку" : Name); } }
        public MusicApplication(string name, string path) { Name = name; Path = path; }
        public static MusicApplication Packaged(InstalledMusicApplication app)
        {
            // Builds a path such as shell:AppsFolder\ followed by the app user model id, which
            // Open recognizes by that prefix.
            return new MusicApplication(app.Name, "shell:AppsFolder\\" + app.UserModelId);
        }
        public void Open()
        {
            try
            {
                // Packaged apps open by passing the shell:AppsFolder path to explorer.exe, with
                // inner quotes removed and the whole path quoted as one argument; any other path
                // is started through the shell directly.
                if (Path.StartsWith("shell:AppsFolder\\", StringComparison.Ordinal))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + Path.Replace("\"", "") + "\"") { UseShellExecute = true });
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path) { UseShellExecute = true });
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            {
                Log.Write(e);
            }
        }
    }
    static class MusicApplications
    {
        /// <summary>
        /// Each Add call adds at most one entry, so the list holds zero to four players in this
        /// fixed order.
        /// </summary>
        public static List<MusicApplication> FindInstalled()
        {
            var result = new List<MusicApplication>();
            string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programsX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Add(result, "Windows Media Player", "wmplayer.exe",
                Path.Combine(programsX86, "Windows Media Player", "wmplayer.exe"),
                Path.Combine(programs, "Windows Media Player", "wmplayer.exe"));
            Add(result, "Яндекс Музыка", "Яндекс Музыка.exe",
                Path.Combine(local, "Programs", "YandexMusic", "Яндекс Музыка.exe"),
                Path.Combine(local, "Programs", "yandexmusic", "Яндекс Музыка.exe"));
            Add(result, "Spotify", "Spotify.exe", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spotify", "Spotify.exe"));
            Add(result, "VLC", "vlc.exe", Path.Combine(programs, "VideoLAN", "VLC", "vlc.exe"), Path.Combine(programsX86, "VideoLAN", "VLC", "vlc.exe"));
            return result;
        }
        /// <summary>
        /// Desktop results come first, so a packaged app is added only when no desktop entry has
        /// the same name. Because result is filled before the reflection step, a failure there
        /// still returns the desktop list; if FindInstalled itself throws one of the listed types,
        /// the list is empty.
        /// </summary>
        public static async Task<List<MusicApplication>> FindInstalledAsync()
        {
            return await Task.Run(async delegate
            {
                List<MusicApplication> result = new List<MusicApplication>();
                try
                {
                    result = FindInstalled();
                    Version v = Environment.OSVersion.Version;
                    if (v.Major >= 10 && v.Build >= 17763)
                    {
                        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Notchbox.Media.Windows10.dll");
                        // A missing assembly throws FileNotFoundException, which is an
                        // IOException, so the filter below logs it.
                        Assembly modern = Assembly.LoadFrom(path);
                        // Without throwOnError a missing type or method gives null, and the
                        // packaged step is skipped without an error.
                        Type type = modern.GetType("Notchbox.Media.Windows10.MusicAppDiscovery");
                        MethodInfo read = type?.GetMethod("ReadAsync");
                        // ReadAsync is invoked as a static method with no arguments; a return
                        // value of any other type also ends as null and is skipped.
                        Task<List<InstalledMusicApplication>> packaged = read?.Invoke(null, null) as Task<List<InstalledMusicApplication>>;
                        if (packaged != null)
                        {
                            foreach (InstalledMusicApplication app in await packaged)
                            {
                                if (!result.Any(existing => existing.Name == app.Name)) result.Add(MusicApplication.Packaged(app));
                            }
                        }
                    }
                }
                catch (Exception e) when (e is System.Runtime.InteropServices.COMException || e is UnauthorizedAccessException || e is System.Security.SecurityException || e is IOException || e is InvalidOperationException || e is System.Reflection.ReflectionTypeLoadException || e is TargetInvocationException || e is NotSupportedException || e is BadImageFormatException)
                {
                    Log.Write(e);
                }
                return result;
            });
        }
        /// <summary>
        /// Looks up the App Paths key for executable, first under the current user and then under
        /// the local machine, and uses its default value with surrounding quotes trimmed if that
        /// file exists. Otherwise the first existing candidate path is used. The first hit is added
        /// and the method returns, so each player appears at most once.
        /// </summary>
        static void Add(List<MusicApplication> result, string name, string executable, params string[] candidates)
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            using (RegistryKey key = root.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + executable))
            {
                string path = key?.GetValue(null) as string;
                if (path != null && File.Exists(path.Trim('"'))) { result.Add(new MusicApplication(name, path.Trim('"'))); return; }
            }
            foreach (string candidate in candidates) if (File.Exists(candidate)) { result.Add(new MusicApplication(name, candidate)); return; }
        }
    }
}
