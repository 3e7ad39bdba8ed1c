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
            { "st_wifi_listening_fmt", E("Waiting for the watch on TCP {0} (discovery on UDP {1})") },
            { "st_wifi_connected_fmt", E("Connected to {0} over Wi-Fi ({1})") },
            { "st_wifi_lost_fmt", E("The watch disconnected. Waiting on TCP {0}") },

            // --- Bluetooth ---
            { "st_ble_no_device", E("No Bluetooth device chosen. Scan and pick your watch.") },
            { "st_ble_connecting_fmt", E("Connecting to {0}...") },
            { "st_ble_not_found_fmt", E("{0} not found. Retrying...") },
            { "st_ble_no_hr_fmt", E("No heart rate from {0}. Retrying...") },
            { "st_ble_connected_fmt", E("Connected to {0} over Bluetooth") },
            { "st_ble_lost_fmt", E("Lost {0}. Reconnecting...") },
            { "ble_device_fmt", E("{0} ({1} dBm)") },

            // --- sessions and calories ---

            // --- profiles ---

            // --- games ---

            // --- licence and updates ---

            // --- main window ---

            // --- overlay ---

            // --- charts ---

        };
    }
}
