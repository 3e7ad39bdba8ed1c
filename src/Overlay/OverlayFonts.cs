using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FenvaRia.ApexWatch.Overlay
{
    /// <summary>
    /// The overlay font presets (settings index 0..20): fonts that ship with Windows, so a preset
    /// never depends on something the user has to install.
    /// </summary>
    public static class OverlayFonts
    {
        private static readonly string[] Families =
        {
            "Segoe UI", "Segoe UI Semibold", "Bahnschrift", "Consolas", "Arial Black", "Impact",
            "Verdana", "Tahoma", "Trebuchet MS", "Georgia", "Cambria", "Calibri", "Candara", "Corbel",
            "Constantia", "Franklin Gothic Medium", "Lucida Console", "Courier New", "Times New Roman",
            "Comic Sans MS", "Segoe UI Black"
        };

        /// <summary>The preset names in index order; a font's own name is not translated.</summary>
        public static List<string> DisplayNames()
        {
            return new List<string>(Families);
        }

        /// <summary>
        /// The preset's family, with Segoe UI as fallback when the font is missing. An index out of
        /// range is clamped to the first or last preset.
        /// </summary>
        public static FontFamily Get(int index)
        {
            int i = Math.Max(0, Math.Min(Families.Length - 1, index));
            return new FontFamily(Families[i] + ", Segoe UI");
        }
    }
}
