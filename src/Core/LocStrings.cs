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
            { "lic_refused_fmt", E("The licence server refused: {0}") },
            { "lic_no_answer_fmt", E("No answer from the licence server: {0}") },
            { "lic_bad_answer", E("The licence server sent an answer that cannot be read.") },
            { "lic_expired", E("The licence has expired.") },
            { "lic_busy", E("The licence server is already being asked. Try again in a moment.") },
            { "lic_code_empty", E("Enter a licence code.") },
            { "upd_bad_feed", E("The update feed is not valid.") },

            // --- main window ---

            // --- overlay ---

            // --- charts ---

        };
    }
}
