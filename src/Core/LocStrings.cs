using System.Collections.Generic;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// The string table behind <see cref="Loc"/>: one row per key, one cell per language in
    /// <see cref="Languages"/> order. An empty cell falls back to English (column 0).
    /// </summary>
    public static class LocStrings
    {
        public static readonly string[] Languages = { "en", "it", "fr", "es", "de", "pt", "ru", "zh", "ja", "ko", "hi" };

        /// <summary>A row with only its English cell filled.</summary>
        private static string[] E(string en)
        {
            var row = new string[Languages.Length];
            row[0] = en;
            for (int i = 1; i < row.Length; i++) row[i] = "";
            return row;
        }

        public static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            // --- app ---

            // --- vitals and Wi-Fi ---

            // --- Bluetooth ---

            // --- sessions and calories ---

            // --- profiles ---

            // --- games ---

            // --- licence and updates ---

            // --- main window ---
            { "nav_status", E("Status") },
            { "nav_history", E("History") },
            { "nav_zones", E("Zones") },
            { "nav_kcal", E("Calories") },
            { "nav_overlay", E("Overlay") },

            // --- overlay ---

            // --- charts ---

        };
    }
}
