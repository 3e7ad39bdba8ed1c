using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>What the history list shows of a session file, read without its samples.</summary>
    public sealed class SessionInfo
    {
        public string FilePath { get; set; } = "";
        public DateTime StartLocal { get; set; }
        public string Game { get; set; } = "";
        public string Track { get; set; } = "";
        public string Car { get; set; } = "";
        public string SessionType { get; set; } = "";
        public double DurationSec { get; set; }
        public double AvgHr { get; set; }
        public double Kcal { get; set; }
    }

    /// <summary>Session files: one JSON file per session in a profile's sessions folder.</summary>
    public static class SessionStore
    {
        /// <summary>
        /// An autosave and the final save of the same session can run at the same time on two
        /// tasks; they would collide on the same .tmp file.
        /// </summary>
        private static readonly object SaveLock = new object();

        /// <summary>
        /// Start time first, so the file names sort by start, then the game's name with anything
        /// but letters and digits turned into '_'. For example 2024-05-15_20-31-07_iRacing.json.
        /// </summary>
        public static string MakeFileName(SessionData data)
        {
            StringBuilder safe = new StringBuilder();
            foreach (char c in data.Game ?? "")
            {
                if (safe.Length >= 40) break;
                safe.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            string game = safe.ToString().Trim('_');
            string name = data.StartLocal.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            return (game.Length > 0 ? name + "_" + game : name) + ".json";
        }

        /// <summary>Writes the session atomically, creating the folder when needed.</summary>
        public static void Save(SessionData data, string path)
        {
            // No indentation: a session holds thousands of samples per list.
            string json = JsonConvert.SerializeObject(data, Formatting.None);
            lock (SaveLock) AppDataFolder.WriteAtomic(path, json);
        }

        /// <summary>Reads a session; throws when the file is missing or not a session.</summary>
        public static SessionData Load(string path)
        {
            SessionData data = JsonConvert.DeserializeObject<SessionData>(File.ReadAllText(path));
            if (data == null) throw new InvalidDataException("Not a session: " + path);
            return data;
        }

        /// <summary>Deletes a session file; a file that is already gone is fine.</summary>
        public static void Delete(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
        }

        /// <summary>Deletes the oldest session files so that at most <paramref name="max"/> remain.</summary>
        public static void Prune(string folder, int max)
        {
            if (!Directory.Exists(folder)) return;
            string[] files = Directory.GetFiles(folder, "*.json");
            if (files.Length <= max) return;
            // The names start with the start time, so the name order is the age order.
            Array.Sort(files, StringComparer.Ordinal);
            for (int i = 0; i < files.Length - max; i++)
            {
                try { File.Delete(files[i]); }
                catch (Exception ex) { PluginLog.Warn("Session not pruned: " + ex.Message); }
            }
        }

        /// <summary>Every readable session file in the folder; an unreadable one is skipped.</summary>
        public static List<SessionInfo> List(string folder)
        {
            List<SessionInfo> list = new List<SessionInfo>();
            if (!Directory.Exists(folder)) return list;
            foreach (string path in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    // The stats are stored in the file, so the sample lists are skipped, not built.
                    SessionInfo info = JsonConvert.DeserializeObject<SessionInfo>(File.ReadAllText(path));
                    if (info == null) continue;
                    info.FilePath = path;
                    list.Add(info);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("Session not readable: " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            return list;
        }
    }
}
