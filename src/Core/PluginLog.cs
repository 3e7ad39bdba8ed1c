using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// Lightweight diagnostics. Keeps the last 200 lines in memory and appends
    /// everything to a rolling log file in the application data folder.
    ///
    /// Best-effort throughout: logging must never break the caller.
    /// All methods lock briefly, and file errors are swallowed.
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Oldest lines are dropped once the buffer exceeds this count, so GetText never returns
        /// more than 200 lines.
        /// </summary>
        private const int MaxLines = 200;

        private static readonly object Sync = new object();
        private static readonly LinkedList<string> Lines = new LinkedList<string>();
        /// <summary>
        /// Read and written only under Sync; it is a plain int, so the lock also provides
        /// visibility across threads.
        /// </summary>
        private static int _version;

        // Own lock for the file, so renames and writes never race.
        private static readonly object FileSync = new object();

        /// <summary>Bumped on every change so readers can cheaply tell whether
        /// anything new arrived.</summary>
        public static int Version
        {
            // Taking the lock gives readers the latest value written by Add on another thread.
            get { lock (Sync) return _version; }
        }

        public static void Info(string message)
        {
            Add("INFO", message);
            WriteFile("INFO", message, null);
        }

        public static void Warn(string message)
        {
            Add("WARN", message);
            WriteFile("WARN", message, null);
        }

        public static void Error(string message, Exception ex = null)
        {
            // The memory buffer gets only the exception message; the file also gets the full
            // exception text.
            Add("ERR ", ex == null ? message : message + ": " + ex.Message);
            WriteFile("ERROR", message, ex);
        }

        public static string GetText()
        {
            lock (Sync)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string line in Lines)
                    sb.AppendLine(line);
                return sb.ToString();
            }
        }

        /// <summary>
        /// The HH:mm:ss stamp has no date, so lines kept across midnight do not sort by text.
        /// </summary>
        private static void Add(string level, string message)
        {
            lock (Sync)
            {
                Lines.AddLast(
                    DateTime.Now.ToString("HH:mm:ss") + " " +
                    level + " " + message);
                // A loop rather than a single removal keeps the bound even if MaxLines is ever
                // lowered.
                while (Lines.Count > MaxLines)
                    Lines.RemoveFirst();
                _version++;
            }
        }

        // Rolls the file at 1 MB (keeping one older file). Logging must never break the caller.
        private static void WriteFile(string level, string message, Exception ex)
        {
            try
            {
                lock (FileSync)
                {
                    string folder = AppDataFolder.Root;
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, "apexwatch.log");

                    FileInfo fi = new FileInfo(path);
                    // Rolls once the file is over 1,048,576 bytes (1 MB). The entry that triggers
                    // the roll goes into the new file, so at most one older file exists.
                    if (fi.Exists && fi.Length > 1048576)
                    {
                        string old = path + ".1";
                        // File.Move throws if the target exists, so the older roll-over is deleted
                        // first.
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }

                    File.AppendAllText(path,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + message +
                        (ex != null ? Environment.NewLine + ex : "") + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
