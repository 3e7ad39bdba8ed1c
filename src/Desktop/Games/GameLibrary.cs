/*
 * Stores the user's favorite games and per-game session totals in one JSON file, held in memory as
 * a FileData in _data. Reads and mutations lock _sync. Each mutation then calls Save, which
 * serializes a snapshot under _sync inside _saveLock and writes it through a temp file, and after
 * that calls RaiseChanged. Load and Switch replace the whole data set, and a missing or unreadable
 * file starts empty. AddSession turns the heart-rate samples of a "pc" session into time-weighted
 * sums, so the stored average is derived rather than averaged again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.Games
{
    /// <summary>PC game bookkeeping: the user's favorites and the per-game accumulated stats.</summary>
    public sealed class FavoriteGame
    {
        /// <summary>Stable identity of the game.</summary>
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string ExePath { get; set; } = "";
        /// <summary>mouse | controller</summary>
        public string Input { get; set; } = "controller";
        public bool DynamicRig { get; set; }
        public double CustomNm { get; set; } = 10;
        public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>Per-game totals accumulated from the finished PC sessions.</summary>
    public sealed class GameStats
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string ExePath { get; set; } = "";
        public int Sessions { get; set; }
        public double TotalSec { get; set; }
        public double TotalKcal { get; set; }
        public int HrMin { get; set; }
        public int HrMax { get; set; }
        public double HrWeighted { get; set; }   // Σ hr·seconds
        public double HrSec { get; set; }        // covered seconds
        public DateTime LastPlayedLocal { get; set; }

        /// <summary>
        /// Example: 120 bpm for 30 s plus 150 bpm for 30 s gives HrWeighted 8100 and HrSec 60, so
        /// HrAvg is 135. With no covered seconds the result is 0.
        /// </summary>
        [JsonIgnore] public int HrAvg { get { return HrSec > 0 ? (int)Math.Round(HrWeighted / HrSec) : 0; } }
        /// <summary>
        /// Example: 300 kcal over 5400 s gives 200 kcal/h. Totals under 60 s yield 0.
        /// </summary>
        [JsonIgnore] public double KcalPerHour { get { return TotalSec >= 60 ? TotalKcal / (TotalSec / 3600.0) : 0; } }
    }

    /// <summary>Persisted store. Thread-safe; raises Changed on mutations.</summary>
    public sealed class GameLibrary
    {
        public event Action Changed;

        void RaiseChanged()
        {
            // The delegate is copied to a local before the null check. Handler exceptions are
            // logged, so they never reach the caller that made the change.
            try { var h = Changed; if (h != null) h(); }
            catch (Exception e) { PluginLog.Warn("Games changed handler: " + e.Message); }
        }
        /// <summary>
        /// Switch can change this path, and Save reads it under _sync together with the snapshot.
        /// </summary>
        private string _path;
        private readonly object _sync = new object();
        /// <summary>Serializes whole saves, so a later snapshot is always the one written last.</summary>
        private readonly object _saveLock = new object();
        private FileData _data = new FileData();

        public GameLibrary(string path)
        {
            _path = path;
        }

        public void Switch(string path)
        {
            // Switch does not save the old data before reloading. Load replaces everything with
            // the new file's contents and raises Changed.
            lock (_sync) { _path = path; }
            Load();
        }

        public void Load()
        {
            FileData d = null;
            try
            {
                if (File.Exists(_path))
                    d = JsonConvert.DeserializeObject<FileData>(File.ReadAllText(_path));
            }
            catch (Exception e)
            {
                PluginLog.Warn("Games file not readable: " + e.Message);
            }
            // After this cleanup the rest of the class can assume both lists are non-null and
            // every entry has a non-empty Key.
            if (d == null) d = new FileData();
            if (d.Favorites == null) d.Favorites = new List<FavoriteGame>();
            if (d.Stats == null) d.Stats = new List<GameStats>();
            d.Favorites.RemoveAll(delegate (FavoriteGame f) { return f == null || string.IsNullOrEmpty(f.Key); });
            d.Stats.RemoveAll(delegate (GameStats s) { return s == null || string.IsNullOrEmpty(s.Key); });
            // The data is swapped in only after cleanup, so readers never see a partly normalized
            // FileData.
            lock (_sync) { _data = d; }
            RaiseChanged();
        }

        private void Save()
        {
            lock (_saveLock)
            {
                string json, path;
                // Serializing under _sync stops a concurrent mutation from altering the lists
                // mid-write. The disk I/O below runs outside _sync.
                lock (_sync) { json = JsonConvert.SerializeObject(_data, Formatting.Indented); path = _path; }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The JSON goes to ".tmp" first. If that write throws, the existing file is
                    // left untouched.
                    var tmp = path + ".tmp";
                    File.WriteAllText(tmp, json);
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
                catch (Exception e)
                {
                    // A failed save is only logged, and the in-memory data keeps the change. The
                    // callers still raise Changed afterward.
                    PluginLog.Error("Saving games", e);
                }
            }
        }

        public List<FavoriteGame> Favorites()
        {
            // The list is new and sorted by name, but the FavoriteGame objects in it are the
            // stored instances.
            lock (_sync) return _data.Favorites.OrderBy(delegate (FavoriteGame f) { return f.Name; }, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public FavoriteGame Favorite(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Key comparison here is ordinal and case-sensitive.
            lock (_sync) return _data.Favorites.FirstOrDefault(delegate (FavoriteGame f) { return f.Key == key; });
        }

        public bool IsFavorite(string key)
        {
            return Favorite(key) != null;
        }

        public void SaveFavorite(FavoriteGame f)
        {
            if (f == null || string.IsNullOrEmpty(f.Key)) return;
            lock (_sync)
            {
                var i = _data.Favorites.FindIndex(delegate (FavoriteGame x) { return x.Key == f.Key; });
                // The incoming object replaces the stored one, except that it keeps the original
                // AddedUtc.
                if (i >= 0) { f.AddedUtc = _data.Favorites[i].AddedUtc; _data.Favorites[i] = f; }
                else _data.Favorites.Add(f);
            }
            Save();
            RaiseChanged();
        }

        public void RemoveFavorite(string key)
        {
            lock (_sync) _data.Favorites.RemoveAll(delegate (FavoriteGame f) { return f.Key == key; });
            Save();
            RaiseChanged();
        }

        public GameStats Stats(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // This returns the live stored object. Edits made through it are not saved until some
            // later mutation calls Save.
            lock (_sync) return _data.Stats.FirstOrDefault(delegate (GameStats s) { return s.Key == key; });
        }

        /// <summary>Folds a finished PC session into the per-game totals.</summary>
        public void AddSession(SessionData d)
        {
            // Only "pc" sessions with a Track count, and Track is used as the stats key.
            if (d == null || string.IsNullOrEmpty(d.Track) || d.SessionType != "pc") return;
            // Heart-rate sums weighted by the gap to the previous sample (capped at 1 s).
            var min = 0; var max = 0; double w = 0, s = 0;
            // Counting starts at 1 because each sample is weighted by the gap to the sample before
            // it. The first sample therefore never counts.
            for (var i = 1; i < d.Count; i++)
            {
                var hr = d.Hr[i];
                if (hr <= 0) continue;
                // Example: T going from 10.0 to 10.4 adds 0.4 s. A 3 s gap counts as 1 s, and a
                // backwards step counts as 0.
                var dt = Math.Min(1.0, Math.Max(0f, d.T[i] - d.T[i - 1]));
                w += hr * dt; s += dt;
                // A min of 0 means no valid sample has been seen yet.
                if (min == 0 || hr < min) min = hr;
                if (hr > max) max = hr;
            }
            lock (_sync)
            {
                var g = _data.Stats.FirstOrDefault(delegate (GameStats x) { return x.Key == d.Track; });
                if (g == null) { g = new GameStats { Key = d.Track }; _data.Stats.Add(g); }
                // Name follows the most recent session that carries a non-empty game name.
                if (!string.IsNullOrEmpty(d.Game)) g.Name = d.Game;
                g.Sessions++;
                g.TotalSec += Math.Max(0, d.DurationSec);
                g.TotalKcal += Math.Max(0, d.Kcal);
                // The stored minimum changes only when this session had a positive reading below
                // it. A stored 0 means none is recorded yet.
                if (min > 0 && (g.HrMin == 0 || min < g.HrMin)) g.HrMin = min;
                if (max > g.HrMax) g.HrMax = max;
                g.HrWeighted += w; g.HrSec += s;
                if (d.StartLocal > g.LastPlayedLocal) g.LastPlayedLocal = d.StartLocal;
            }
            Save();
            RaiseChanged();
        }

        public void Reset(string key, bool timeAndKcal, bool heartRate)
        {
            lock (_sync)
            {
                var s = _data.Stats.FirstOrDefault(delegate (GameStats x) { return x.Key == key; });
                // For an unknown key, Reset returns without saving or raising Changed. Name and
                // LastPlayedLocal are never reset.
                if (s == null) return;
                if (timeAndKcal) { s.Sessions = 0; s.TotalSec = 0; s.TotalKcal = 0; }
                if (heartRate) { s.HrMin = 0; s.HrMax = 0; s.HrWeighted = 0; s.HrSec = 0; }
            }
            Save();
            RaiseChanged();
        }

        /// <summary>
        /// FileData is the JSON shape on disk, and its constructor gives both lists a non-null
        /// default.
        /// </summary>
        private sealed class FileData
        {
            public List<FavoriteGame> Favorites { get; set; }
            public List<GameStats> Stats { get; set; }
            public FileData() { Favorites = new List<FavoriteGame>(); Stats = new List<GameStats>(); }
        }
    }
}
