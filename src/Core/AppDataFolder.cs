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
    }
}
