using System;
using System.IO;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>Where the app keeps its files.</summary>
    public static class AppDataFolder
    {
        /// <summary>Per-user folder: settings, log, sessions and profiles.</summary>
        public static string Root => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ApexWatch");

        /// <summary>Machine-wide folder: licence and device id.</summary>
        public static string SharedRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ApexWatch");

        /// <summary>
        /// Writes a file atomically: the text goes to a .tmp file first, which then replaces the
        /// file, so a failed write never leaves half a file behind. The folder is created when
        /// needed; failures throw.
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // File.Move does not overwrite the target, so the old file goes first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// The trimmed text of a file beside the app's assembly (an installer-written setting), or
        /// null when the file is missing, empty or unreadable.
        /// </summary>
        public static string ReadBesideAssembly(string fileName)
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(AppDataFolder).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return null;
                string path = Path.Combine(dir, fileName);
                if (!File.Exists(path)) return null;
                string text = File.ReadAllText(path).Trim();
                return text.Length > 0 ? text : null;
            }
            catch (Exception) { return null; }
        }
    }
}
