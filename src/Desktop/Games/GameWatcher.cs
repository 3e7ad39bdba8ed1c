using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRia.ApexWatch.Core;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace FenvaRia.ApexWatch.Desktop.Games
{
    /// <summary>
    /// Finds the running PC game: a process whose executable is in the user's custom list or inside
    /// a Steam or Epic library, and whose file name is not ignored. Polls on its own timer and raises
    /// <see cref="GameChanged"/> from that thread.
    /// </summary>
    public sealed class GameWatcher : IDisposable
    {
        private const int PollMs = 3000;
        // Libraries change only when a game is installed, so they are read again once a minute.
        private static readonly TimeSpan LibraryRefresh = TimeSpan.FromMinutes(1);
        // "path" lines of the current libraryfolders.vdf, numbered lines of the old one.
        private static readonly Regex VdfPath = new Regex(@"^\s*""(?:path|\d+)""[ \t]+""((?:[^""\\]|\\.)*)""", RegexOptions.Multiline);

        private readonly object _sync = new object();       // guards _current
        private readonly object _pollSync = new object();   // one scan at a time (timer and PollNow)
        private Timer _timer;
        private GameInfo _current;
        private List<Library> _libraries = new List<Library>();
        private DateTime _librariesReadUtc = DateTime.MinValue;

        /// <summary>Executable paths the user added by hand.</summary>
        public Func<List<string>> CustomGames { get; set; }
        /// <summary>Lower-case executable file names that are never reported.</summary>
        public Func<List<string>> IgnoredGames { get; set; }

        /// <summary>
        /// The detected game changed; null when none runs. The object stays the same while that game
        /// runs, so the foreground flag set by <see cref="RefreshForeground"/> reaches whoever kept it.
        /// </summary>
        public event Action<GameInfo> GameChanged;

        /// <summary>A copy of the detected game, or null.</summary>
        public GameInfo Current { get { lock (_sync) return _current?.Clone(); } }

        /// <summary>The file version's product name, else the file name without extension.</summary>
        public static string DisplayName(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            try
            {
                string product = FileVersionInfo.GetVersionInfo(path).ProductName;
                if (!string.IsNullOrWhiteSpace(product)) return product.Trim();
            }
            catch (Exception) { }   // a missing or unreadable file still has a file name
            return Path.GetFileNameWithoutExtension(path);
        }

        public void Start()
        {
            if (_timer == null) _timer = new Timer(_ => PollNow(), null, 0, PollMs);
        }

        /// <summary>Sets IsForeground of the detected game from the foreground window (each app tick).</summary>
        public void RefreshForeground()
        {
            GameInfo game;
            lock (_sync) game = _current;
            if (game != null) game.IsForeground = game.ProcessId == ForegroundProcessId();
        }

        /// <summary>Scans the processes now, on the caller's thread.</summary>
        public void PollNow()
        {
            lock (_pollSync)
            {
                try { Poll(); }
                catch (Exception ex) { PluginLog.Warn("Game scan: " + ex.Message); }
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            // The lists belong to the settings and may change on the UI thread, so they are copied once.
            var custom = new HashSet<string>(CustomGames?.Invoke()?.ToList() ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            var ignored = new HashSet<string>(IgnoredGames?.Invoke()?.ToList() ?? new List<string>());
            if (DateTime.UtcNow - _librariesReadUtc > LibraryRefresh)
            {
                _libraries = ReadLibraries();
                _librariesReadUtc = DateTime.UtcNow;
            }
            int foreground = ForegroundProcessId();
            GameInfo previous;
            lock (_sync) previous = _current;

            GameInfo found = null;
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    string path;
                    // System processes and those of other users cannot be opened.
                    try { path = process.MainModule?.FileName; } catch (Exception) { continue; }
                    if (string.IsNullOrEmpty(path)) continue;
                    string key = Path.GetFileName(path).ToLowerInvariant();
                    if (ignored.Contains(key)) continue;
                    string name = null;
                    if (!custom.Contains(path))
                    {
                        var library = _libraries.FirstOrDefault(l => path.StartsWith(l.Folder, StringComparison.OrdinalIgnoreCase));
                        if (library == null) continue;
                        name = library.Name;
                    }
                    var game = new GameInfo { Key = key, Name = name, ExePath = path, ProcessId = process.Id, IsForeground = process.Id == foreground };
                    // The foreground game wins; between background ones the game already detected
                    // stays, so two running games do not take turns.
                    if (found == null || game.IsForeground
                        || (!found.IsForeground && previous != null && game.ProcessId == previous.ProcessId))
                        found = game;
                }
            }

            // Only scans replace _current, and they run one at a time, so previous is still current.
            if (found != null && previous != null && found.ProcessId == previous.ProcessId && found.ExePath == previous.ExePath)
            {
                previous.IsForeground = found.IsForeground;
                return;
            }
            if (found == null && previous == null) return;
            if (found != null && found.Name == null) found.Name = DisplayName(found.ExePath);
            lock (_sync) _current = found;
            try { GameChanged?.Invoke(found); }
            catch (Exception ex) { PluginLog.Warn("Game changed handler: " + ex.Message); }
        }

        /// <summary>The game folders of the Steam and Epic libraries, with the launcher's name when it gives one.</summary>
        private static List<Library> ReadLibraries()
        {
            var list = new List<Library>();
            string steam = null;
            // Off Windows the registry throws; without Steam the key is missing. Neither is an error.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    steam = key?.GetValue("SteamPath") as string;
            }
            catch (Exception) { }
            if (!string.IsNullOrEmpty(steam))
            {
                try
                {
                    // The Steam folder is the first library; libraryfolders.vdf lists the others.
                    var roots = new List<string> { steam };
                    string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                    if (File.Exists(vdf))
                        foreach (Match m in VdfPath.Matches(File.ReadAllText(vdf)))
                            roots.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
                    // Numbered entries also hold app sizes; only real paths are libraries.
                    foreach (var root in roots.Where(Path.IsPathRooted))
                        list.Add(new Library(Path.Combine(root, "steamapps", "common"), null));
                }
                catch (Exception ex) { PluginLog.Warn("Steam library: " + ex.Message); }
            }

            string manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests");
            if (Directory.Exists(manifests))
            {
                foreach (var file in Directory.GetFiles(manifests, "*.item"))
                {
                    // One broken manifest does not hide the other games.
                    try
                    {
                        var item = JObject.Parse(File.ReadAllText(file));
                        string folder = (string)item["InstallLocation"];
                        if (!string.IsNullOrEmpty(folder) && Path.IsPathRooted(folder))
                            list.Add(new Library(folder, (string)item["DisplayName"]));
                    }
                    catch (Exception ex) { PluginLog.Warn("Epic manifest " + Path.GetFileName(file) + ": " + ex.Message); }
                }
            }
            return list;
        }

        private static int ForegroundProcessId()
        {
            try
            {
                IntPtr window = GetForegroundWindow();
                if (window == IntPtr.Zero) return 0;
                uint pid;
                GetWindowThreadProcessId(window, out pid);
                return (int)pid;
            }
            catch (Exception) { return 0; }   // no user32 off Windows: nothing is in the foreground
        }

        /// <summary>A launcher's game folder (ending in a separator, so "Game" does not match "Game2").</summary>
        private sealed class Library
        {
            public readonly string Folder;
            public readonly string Name;

            public Library(string folder, string name)
            {
                Folder = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    }
}
