using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>The calories of one session, kept after its file is pruned.</summary>
    public sealed class KcalEntry
    {
        /// <summary>The session's file name without extension.</summary>
        public string Id { get; set; } = "";
        public DateTime StartLocal { get; set; }
        public double DurationSec { get; set; }
        public double Kcal { get; set; }
        public string Game { get; set; } = "";
        /// <summary><see cref="KcalProfile.Summary"/> the calories were computed with.</summary>
        public string Profile { get; set; } = "";
    }

    /// <summary>
    /// A profile's calorie history: one entry per session, in its own JSON file so the totals
    /// outlive the pruned session files. Thread-safe; raises Changed on every change.
    /// Entries are never edited in place, only replaced, so a snapshot stays stable.
    /// </summary>
    public sealed class KcalHistory
    {
        private string _path;
        private string _folder;
        private List<KcalEntry> _entries = new List<KcalEntry>();
        private readonly object _sync = new object();

        public KcalHistory(string path, string sessionsFolder)
        {
            _path = path;
            _folder = sessionsFolder;
        }

        /// <summary>The sessions folder this history belongs to.</summary>
        public string SessionsFolder { get { lock (_sync) return _folder; } }

        /// <summary>Raised on the thread that made the change; subscribers must marshal.</summary>
        public event Action Changed;

        private void RaiseChanged()
        {
            try { Changed?.Invoke(); }
            catch (Exception ex) { PluginLog.Warn("Calorie history handler: " + ex.Message); }
        }

        public void Load()
        {
            string path;
            lock (_sync) path = _path;
            List<KcalEntry> list = null;
            try
            {
                if (File.Exists(path))
                    list = JsonConvert.DeserializeObject<List<KcalEntry>>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Calorie history not readable: " + ex.Message);
            }
            list = (list ?? new List<KcalEntry>()).Where(e => e != null && !string.IsNullOrEmpty(e.Id)).ToList();
            lock (_sync)
            {
                // A Switch in the meantime has loaded its own file.
                if (path == _path) _entries = list;
            }
            RaiseChanged();
        }

        /// <summary>Moves to another profile's history file and sessions folder.</summary>
        public void Switch(string path, string sessionsFolder)
        {
            lock (_sync)
            {
                _path = path;
                _folder = sessionsFolder;
            }
            Load();
        }

        /// <summary>Adds the entry, or replaces the one with the same id.</summary>
        public void AddOrUpdate(KcalEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Id)) return;
            lock (_sync)
            {
                int i = _entries.FindIndex(e => e.Id == entry.Id);
                if (i >= 0) _entries[i] = entry;
                else _entries.Add(entry);
                Save();
            }
            RaiseChanged();
        }

        public void Remove(string id)
        {
            lock (_sync)
            {
                if (_entries.RemoveAll(e => e.Id == id) == 0) return;
                Save();
            }
            RaiseChanged();
        }

        public static string IdFromPath(string path)
        {
            return Path.GetFileNameWithoutExtension(path ?? "");
        }

        public static KcalEntry FromSession(SessionData data, string path, double kcal, KcalProfile profile)
        {
            return new KcalEntry
            {
                Id = IdFromPath(path),
                StartLocal = data.StartLocal,
                DurationSec = data.DurationSec,
                Kcal = kcal,
                Game = data.Game ?? "",
                Profile = (profile ?? new KcalProfile()).Summary,
            };
        }

        /// <summary>
        /// Gives an entry to every session in the folder that has none, computed from its samples
        /// with the profile (and the session's own input). The session being recorded is left out.
        /// Returns how many were added.
        /// </summary>
        public int ImportMissing(KcalProfile profile, string excludePath)
        {
            string folder;
            HashSet<string> known;
            lock (_sync)
            {
                folder = _folder;
                known = new HashSet<string>(_entries.Select(e => e.Id));
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return 0;

            List<KcalEntry> found = new List<KcalEntry>();
            foreach (string path in Directory.GetFiles(folder, "*.json"))
            {
                if (IsSamePath(path, excludePath) || known.Contains(IdFromPath(path))) continue;
                try { found.Add(EntryOf(path, profile)); }
                catch (Exception ex)
                {
                    PluginLog.Warn("Session not imported: " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }

            int added = 0;
            lock (_sync)
            {
                // After a Switch these sessions belong to another history.
                if (_folder != folder) return 0;
                foreach (KcalEntry e in found)
                {
                    // The recorder may have added it while the files were read.
                    if (_entries.Any(x => x.Id == e.Id)) continue;
                    _entries.Add(e);
                    added++;
                }
                if (added > 0) Save();
            }
            if (added > 0) RaiseChanged();
            return added;
        }

        /// <summary>
        /// Recomputes, with the profile, every entry whose session file still exists (except the
        /// session being recorded); the others keep their value. Returns how many were recomputed.
        /// </summary>
        public int Recalculate(KcalProfile profile, string excludePath)
        {
            string folder;
            List<KcalEntry> entries;
            lock (_sync)
            {
                folder = _folder;
                entries = new List<KcalEntry>(_entries);
            }

            Dictionary<string, KcalEntry> updated = new Dictionary<string, KcalEntry>();
            foreach (KcalEntry e in entries)
            {
                string path = Path.Combine(folder ?? "", e.Id + ".json");
                if (IsSamePath(path, excludePath) || !File.Exists(path)) continue;
                try { updated[e.Id] = EntryOf(path, profile); }
                catch (Exception ex)
                {
                    PluginLog.Warn("Session not recalculated: " + e.Id + ": " + ex.Message);
                }
            }

            if (updated.Count == 0) return 0;
            lock (_sync)
            {
                if (_folder != folder) return 0;
                for (int i = 0; i < _entries.Count; i++)
                {
                    KcalEntry e;
                    if (updated.TryGetValue(_entries[i].Id, out e)) _entries[i] = e;
                }
                Save();
            }
            RaiseChanged();
            return updated.Count;
        }

        /// <summary>The calories of today's stored sessions (by start date).</summary>
        public double StoredToday()
        {
            DateTime today = DateTime.Today;
            lock (_sync) return _entries.Where(e => e.StartLocal.Date == today).Sum(e => e.Kcal);
        }

        /// <summary>A copy of the entries, for the stats.</summary>
        public List<KcalEntry> Snapshot()
        {
            lock (_sync) return new List<KcalEntry>(_entries);
        }

        /// <summary>The entry of a stored session file, computed with the profile and the session's own input.</summary>
        private static KcalEntry EntryOf(string path, KcalProfile profile)
        {
            SessionData data = SessionStore.Load(path);
            data.ComputeStats();
            KcalProfile p = (profile ?? new KcalProfile()).WithInput(data.Car);
            return FromSession(data, path, KcalCalculator.SessionKcal(p, data), p);
        }

        private static bool IsSamePath(string a, string b)
        {
            return !string.IsNullOrEmpty(b) && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the file atomically. Called under _sync, so two writers never share the .tmp
        /// file and the last change is the one written.
        /// </summary>
        private void Save()
        {
            try
            {
                AppDataFolder.WriteAtomic(_path, JsonConvert.SerializeObject(_entries, Formatting.Indented));
            }
            catch (Exception ex)
            {
                PluginLog.Error("Saving calorie history", ex);
            }
        }
    }
}
