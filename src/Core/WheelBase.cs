using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// Una base volante del catalogo: id = marca e modello, maxNm = coppia massima (Nm),
    /// approximate = vero quando il valore è indicativo / arrotondato.
    /// </summary>
    public sealed class WheelBase
    {
        public WheelBase(string id, double maxNm, bool approximate = false)
        {
            Id = id;
            MaxNm = maxNm;
            Approximate = approximate;
        }

        public string Id { get; }
        public double MaxNm { get; }
        public bool Approximate { get; }

        /// <summary>
        /// Ids are compared case-sensitively here, while Find ignores case.
        /// </summary>
        public bool IsCustom { get { return Id == WheelBases.CustomId; } }
        public bool IsController { get { return Id == WheelBases.ControllerId; } }
        public bool IsMouseKeyboard { get { return Id == WheelBases.MouseKeyboardId; } }
        /// <summary>An actual wheel — neither controller nor mouse&amp;keyboard.</summary>
        public bool IsWheel { get { return !IsController && !IsMouseKeyboard; } }

        public string DisplayText
        {
            get
            {
                if (IsController) return "🎮  " + Loc.T("input_controller");
                if (IsMouseKeyboard) return "⌨  " + Loc.T("input_mousekb");
                if (IsCustom) return Loc.T("kcal_custom_base");
                // The tilde marks catalogue values flagged as approximate.
                return Id + " — " + (Approximate ? "~" : "") + WheelBases.FormatNm(MaxNm) + " Nm";
            }
        }

        public override string ToString() { return DisplayText; }
    }

    /// <summary>
    /// Catalogo degli input: controller/gamepad, mouse&amp;kb, basi volanti
    /// (marca/modello → Nm) e Custom. Controller e mouse&amp;kb hanno MaxNm 0.
    /// </summary>
    public static class WheelBases
    {
        public const string CustomId = "custom";
        public const string ControllerId = "controller";
        public const string MouseKeyboardId = "mousekb";

        /// <summary>Controllo predefinito dell'app (nuove installazioni).</summary>
        public const string DefaultId = "controller";

        /// <summary>Catalogo unico e permanente: 🎮 controller / ⌨ mouse / basi volanti, non rimovibile.</summary>
        public static readonly IList<WheelBase> All = new List<WheelBase>
        {
            new WheelBase(ControllerId, 0),
            new WheelBase(MouseKeyboardId, 0),

            new WheelBase("Accuforce Pro", 12.0),
            new WheelBase("Asetek DD5.5", 5.5),
            new WheelBase("Asetek Forte", 18.0),
            new WheelBase("Asetek Invicta", 27.0),
            new WheelBase("Asetek La Prima", 12.0),
            new WheelBase("Cammus C5", 5.0),
            new WheelBase("Cammus C12", 12.0),
            new WheelBase("Cammus C15", 15.0),
            new WheelBase("Fanatec ClubSport DD", 12.0),
            new WheelBase("Fanatec ClubSport DD+", 18.0),
            new WheelBase("Fanatec ClubSport Wheel Base V2 / V2.5", 8.0),
            new WheelBase("Fanatec CSL DD", 5.0),
            new WheelBase("Fanatec CSL DD (Boost Kit)", 8.0),
            new WheelBase("Fanatec CSL Elite", 6.0),
            new WheelBase("Fanatec CSW v1", 4.8),
            new WheelBase("Fanatec Gran Turismo DD Extreme", 18.0),
            new WheelBase("Fanatec Gran Turismo DD Pro", 8.0),
            new WheelBase("Fanatec GT3 v2", 2.6),
            new WheelBase("Fanatec Podium DD (2026)", 25.0),
            new WheelBase("Fanatec Podium DD1", 20.0),
            new WheelBase("Fanatec Podium DD2", 25.0),
            new WheelBase("Logitech DFGT", 2.5, true),
            new WheelBase("Logitech G25", 2.5),
            new WheelBase("Logitech G27", 2.3),
            new WheelBase("Logitech G29", 2.1),
            new WheelBase("Logitech G920", 2.2),
            new WheelBase("Logitech G923", 2.3),
            new WheelBase("Logitech G Pro Racing", 11.0),
            new WheelBase("Logitech RS50", 8.0),
            new WheelBase("Moza R3", 3.9, true),
            new WheelBase("Moza R5", 5.5),
            new WheelBase("Moza R5 Pro", 6.0),
            new WheelBase("Moza R9 (V1/V2/V3)", 9.0),
            new WheelBase("Moza R12 (V1/V2)", 12.0),
            new WheelBase("Moza R16 (V1/V2)", 16.0),
            new WheelBase("Moza R16 Ultra", 16.0),
            new WheelBase("Moza R21", 21.0),
            new WheelBase("Moza R21 Ultra", 21.0),
            new WheelBase("Moza R25 Ultra", 25.0),
            new WheelBase("Sim-Lab DDS26 / DDX26", 26.0),
            new WheelBase("Sim-Lab DDS39 / DDX39", 39.0),
            new WheelBase("Simagic Alpha", 15.0),
            new WheelBase("Simagic Alpha EVO Sport", 9.0),
            new WheelBase("Simagic Alpha EVO", 12.0),
            new WheelBase("Simagic Alpha EVO Pro", 18.0),
            new WheelBase("Simagic Alpha EVO Ultra", 28.0),
            new WheelBase("Simagic Alpha Mini", 10.0),
            new WheelBase("Simagic Alpha U", 23.0, true),
            new WheelBase("Simagic M10", 10.0),
            new WheelBase("Simucube 2 Sport", 17.0),
            new WheelBase("Simucube 2 Pro", 25.0),
            new WheelBase("Simucube 2 Ultimate", 32.0),
            new WheelBase("Simucube 3 Sport", 15.0),
            new WheelBase("Simucube 3 Pro", 25.0),
            new WheelBase("Simucube 3 Ultimate", 35.0),
            new WheelBase("Thermaltake G15x", 15.0),
            new WheelBase("Thrustmaster T248", 3.5, true),
            new WheelBase("Thrustmaster T300 RS", 3.9),
            new WheelBase("Thrustmaster T500 RS", 4.4),
            new WheelBase("Thrustmaster T818", 10.0),
            new WheelBase("Thrustmaster T-GT / T-GT II", 6.0),
            new WheelBase("Thrustmaster TS-PC Racer", 6.0, true),
            new WheelBase("Thrustmaster TS-XW", 6.4),
            new WheelBase("Thrustmaster TX", 3.9),
            new WheelBase("VRS DirectForce Pro", 20.0),

            // Ultima voce
            new WheelBase(CustomId, 0),
        };

        public static WheelBase Find(string id)
        {
            // Ordinal, case-insensitive match. Returns null for an unknown or null id.
            return All.FirstOrDefault(delegate(WheelBase b)
            {
                return string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Nm efficaci: per Custom il valore libero, altrimenti quello del catalogo
        /// (0 per un id sconosciuto).
        /// </summary>
        public static double MaxNmOf(string id, double customNm)
        {
            WheelBase b = Find(id);
            // An unknown id gives 0 Nm, the same as controller and mouse&keyboard.
            if (b == null) return 0;
            return b.IsCustom ? customNm : b.MaxNm;
        }

        /// <summary>0 = wheel, 1 = controller, 2 = mouse&amp;keyboard.</summary>
        public static int InputKind(string id)
        {
            WheelBase b = Find(id);
            // Unknown ids are treated as a controller, which matches DefaultId.
            if (b == null || b.IsController) return 1;
            if (b.IsMouseKeyboard) return 2;
            return 0;
        }

        /// <summary>Nome breve e leggibile dell'input.</summary>
        public static string ShortName(string id)
        {
            WheelBase b = Find(id);
            if (b == null || b.IsController) return Loc.T("input_controller");
            if (b.IsMouseKeyboard) return Loc.T("input_mousekb");
            if (b.IsCustom) return Loc.T("input_wheel");
            return b.Id;
        }

        /// <summary>Mostra i Nm interi senza decimali (es. 25), altrimenti con un decimale (es. 4,5).</summary>
        public static string FormatNm(double nm)
        {
            // A value within 0.001 of a whole number prints with no decimals, for example 25.0004
            // gives "25". Otherwise one decimal in the UI culture, for example 4.45 gives "4,5" in
            // Italian.
            return nm.ToString(Math.Abs(nm - Math.Round(nm)) < 0.001 ? "0" : "0.#", Loc.Culture);
        }
    }
    /// <summary>Una zona FC configurabile: soglia minima, nome e colore nell'overlay.</summary>
    public class HeartRateZoneSetting
    {
        public string Name { get; set; } = "";
        public int MinBpm { get; set; }
        public string Color { get; set; } = "#FFFFFF";

        public HeartRateZoneSetting Clone()
        {
            // Member-wise copy; every field is immutable, so the clone shares nothing mutable.
            return new HeartRateZoneSetting { Name = Name, MinBpm = MinBpm, Color = Color };
        }
    }

    /// <summary>
    /// Fasce Zona 1–5: ogni soglia predefinita è la Max FC × percentuale fissa.
    /// Un BPM sotto Zona 1 è zona 0.
    /// </summary>
    public static class HeartRateZones
    {
        public const int Count = 5;

        public static readonly double[] DefaultPercents = { 0.50, 0.60, 0.70, 0.80, 0.90 };
        public static readonly string[] DefaultColors = { "#4FC3F7", "#66BB6A", "#FFEE58", "#FFA726", "#EF5350" };
        /// <summary>Grigio azzurrato per i BPM sotto Zona 1 (overlay e badge).</summary>
        public const string BelowZoneColor = "#90A4AE";

        /// <summary>Nome predefinito della zona nella lingua corrente.</summary>
        public static string DefaultName(int index) { return Loc.T("zone" + (index + 1) + "_name"); }

        /// <summary>True when a zone name is empty or is some language's preset.</summary>
        public static bool IsDefaultName(int index, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            string n = name.Trim();
            foreach (string code in Loc.Codes)
                if (string.Equals(Loc.In(code, "zone" + (index + 1) + "_name"), n,
                        StringComparison.CurrentCultureIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Restores preset names to the current language, keeping custom ones.
        /// Matches against every language's preset (Loc.Codes): names saved under a
        /// different language are still recognized as presets and renamed here.
        /// </summary>
        public static List<HeartRateZoneSetting> TranslateDefaultNames(IList<HeartRateZoneSetting> zones)
        {
            List<HeartRateZoneSetting> result = new List<HeartRateZoneSetting>();
            if (zones == null) return result;
            for (int i = 0; i < zones.Count; i++)
            {
                HeartRateZoneSetting z = zones[i].Clone();
                // Only the first Count zones are checked; extra entries are copied unchanged.
                if (i < Count && IsDefaultName(i, z.Name)) z.Name = DefaultName(i);
                result.Add(z);
            }
            return result;
        }

        public static List<HeartRateZoneSetting> CreateDefault(int maxHeartRate)
        {
            List<HeartRateZoneSetting> zones = new List<HeartRateZoneSetting>();
            for (int i = 0; i < Count; i++)
            {
                zones.Add(new HeartRateZoneSetting
                {
                    Name = DefaultName(i),
                    MinBpm = (int)Math.Round(maxHeartRate * DefaultPercents[i]),
                    Color = DefaultColors[i]
                });
            }
            return zones;
        }

        public static int[] ThresholdsFromMax(int maxHeartRate)
        {
            int[] values = new int[Count];
            for (int i = 0; i < Count; i++)
                values[i] = (int)Math.Round(maxHeartRate * DefaultPercents[i]);
            return values;
        }

        /// <summary>Sanitizes the zones: name, colour and strictly ascending minimums.</summary>
        public static List<HeartRateZoneSetting> Normalize(List<HeartRateZoneSetting> zones, int maxHeartRate)
        {
            List<HeartRateZoneSetting> fallback = CreateDefault(maxHeartRate);
            List<HeartRateZoneSetting> result = new List<HeartRateZoneSetting>();

            for (int i = 0; i < Count; i++)
            {
                // Missing or null entries take the default for that index, so the result always
                // has exactly Count zones.
                HeartRateZoneSetting z = (zones != null && i < zones.Count && zones[i] != null ? zones[i] : fallback[i]).Clone();

                if (string.IsNullOrWhiteSpace(z.Name)) z.Name = DefaultName(i);
                z.Name = z.Name.Trim();

                Color parsedColor;
                // Colours are normalized to #RRGGBB with alpha dropped; anything unparsable falls
                // back to the preset colour.
                z.Color = TryParseColor(z.Color, out parsedColor) ? ToHex(parsedColor) : DefaultColors[i];

                // A minimum outside 30..240 bpm is replaced by the default from max HR.
                if (z.MinBpm < 30 || z.MinBpm > 240) z.MinBpm = fallback[i].MinBpm;
                result.Add(z);
            }

            for (int i = 1; i < Count; i++)
            {
                // Forces strictly ascending minimums. For example 120, 110 becomes 120, 121. The
                // cap of 250 can leave ties if values pile up near the top.
                if (result[i].MinBpm <= result[i - 1].MinBpm)
                    result[i].MinBpm = Math.Min(250, result[i - 1].MinBpm + 1);
            }

            return result;
        }

        /// <summary>Returns the 1–5 zone for a BPM, 0 when there is no heart rate or it is below
        /// zone 1's minimum.</summary>
        public static int Compute(IList<HeartRateZoneSetting> zones, int heartRate)
        {
            if (zones == null || zones.Count == 0 || heartRate <= 0) return 0;

            // Zones are scanned from the top; a BPM below zone 1's minimum reports zone 0.
            for (int i = zones.Count - 1; i >= 0; i--)
            {
                if (heartRate >= zones[i].MinBpm) return i + 1;
            }

            return 0;
        }

        public static string NameOf(IList<HeartRateZoneSetting> zones, int zone)
        {
            return zones != null && zone >= 1 && zone <= zones.Count ? zones[zone - 1].Name : "";
        }

        public static string ColorOf(IList<HeartRateZoneSetting> zones, int zone)
        {
            return zones != null && zone >= 1 && zone <= zones.Count ? zones[zone - 1].Color : BelowZoneColor;
        }

        public static string RangeText(IList<HeartRateZoneSetting> zones, int index)
        {
            if (zones == null || index < 0 || index >= zones.Count) return "";
            if (index == zones.Count - 1) return Loc.F("range_last_fmt", zones[index].MinBpm);
            // Zone 1's label shows only its upper bound. This assumes at least two zones.
            if (index == 0) return "≤ " + (zones[1].MinBpm - 1) + " bpm";
            return zones[index].MinBpm + "–" + (zones[index + 1].MinBpm - 1) + " bpm";
        }

        public static double PercentOfMax(int heartRate, int maxHeartRate)
        {
            // One decimal, for example 150 of 190 gives 78.9; 0 when either value is not positive.
            return heartRate > 0 && maxHeartRate > 0 ? Math.Round(heartRate * 100.0 / maxHeartRate, 1) : 0;
        }

        public static bool TryParseColor(string text, out Color color)
        {
            color = Colors.White;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            // A missing # is added, so "FF0000" parses the same as "#FF0000".
            if (!s.StartsWith("#", StringComparison.Ordinal)) s = "#" + s;

            try
            {
                object converted = ColorConverter.ConvertFromString(s);
                if (!(converted is Color)) return false;
                color = (Color)converted;
                // Any alpha in the input is forced opaque.
                color.A = 255;
                return true;
            }
            catch (Exception) { return false; }
        }

        public static string ToHex(Color c)
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        /// <summary>#RRGGBB → #AARRGGBB (alpha 255) per le proprietà colore delle zone.</summary>
        public static string ToArgbHex(string rgbHex)
        {
            Color c;
            if (!TryParseColor(rgbHex, out c)) return "#FFFFFFFF";
            return string.Format(CultureInfo.InvariantCulture, "#FF{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
        }

        public static Color ColorOrDefault(string hex, Color fallback)
        {
            Color c;
            return TryParseColor(hex, out c) ? c : fallback;
        }
    }

    /// <summary>
    /// Localized strings, loaded from LocStrings.cs (one row per key,
    /// one column per language): here only the mechanism.
    /// </summary>
    public sealed class Loc : System.ComponentModel.INotifyPropertyChanged
    {
        public const string Auto = "auto";

        /// <summary>
        /// The installer writes the language the user chose in its own window
        /// to this file next to the assembly.
        /// </summary>
        public const string InstallerLanguageFile = "FenvaRia.ApexWatch.language";

        public static readonly string[] Codes = LocStrings.Languages;
        public static readonly string[] NativeNames = {
            "English",                       // en
            "Italiano",                      // it
            "Français",                      // fr
            "Español",                       // es
            "Deutsch",                       // de
            "Português",                     // pt
            "Русский",                       // ru
            "中文",                            // zh
            "日本語",                           // ja
            "한국어",                           // ko
            "हिन्दी"                                // hi
        };

        public static readonly Loc Instance = new Loc();

        // Index of the active language column; 0 is en.
        private static volatile int _index;

        /// <summary>Culture used to format UI strings (date formats, etc.).</summary>
        private static System.Globalization.CultureInfo _culture =
            System.Globalization.CultureInfo.GetCultureInfo("en-US");

        /// <summary>Raised after the language changed.</summary>
        public static event Action LanguageChanged;

        // WPF binding: every bound property reads the language at binding time.
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private Loc() { }

        /// <summary>The active language code.</summary>
        public static string Current { get { return Codes[_index]; } }

        /// <summary>The culture for formatting UI strings (never for parsing — all parsing stays invariant).</summary>
        public static System.Globalization.CultureInfo Culture { get { return _culture; } }

        /// <summary>Indexer for XAML and Text="{Binding [key]}".</summary>
        public string this[string key] { get { return T(key); } }

        /// <summary>Translation of the active language, <c>en</c> when unavailable.</summary>
        public static string T(string key)
        {
            string[] row;
            if (key == null || !LocStrings.Table.TryGetValue(key, out row))
                return key ?? "";
            // An empty cell in the active language falls back to column 0 (en).
            string s = row[_index];
            return string.IsNullOrEmpty(s) ? row[0] : s;
        }

        /// <summary>Formatted translation ({0}, {1}…).</summary>
        public static string F(string key, params object[] args)
        {
            // A malformed format string or missing arguments return the unformatted text rather
            // than throwing.
            try { return string.Format(_culture, T(key), args); }
            catch (FormatException) { return T(key); }
        }

        /// <summary>Translation into a specific language, null when unknown.</summary>
        public static string In(string code, string key)
        {
            string[] row;
            int idx = System.Array.IndexOf(Codes, code);
            if (idx < 0 || !LocStrings.Table.TryGetValue(key, out row)) return null;
            return row[idx];
        }

        /// <summary>System language as one of the supported ones, otherwise <c>en</c>.</summary>
        public static string SystemLanguage()
        {
            System.Globalization.CultureInfo[] candidates =
            {
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture,
                System.Globalization.CultureInfo.InstalledUICulture
            };
            foreach (System.Globalization.CultureInfo ci in candidates)
            {
                // Only the first non-null, non-invariant culture decides; later candidates are not
                // consulted.
                if (ci == null || ci.Equals(System.Globalization.CultureInfo.InvariantCulture)) continue;
                string two = ci.TwoLetterISOLanguageName.ToLowerInvariant();
                return System.Array.IndexOf(Codes, two) >= 0 ? two : "en";
            }
            return "en";
        }

        /// <summary>Resolves an AppSettings value (<see cref="Auto"/> → system language).</summary>
        public static string Resolve(string setting)
        {
            // Auto, like any unknown value, resolves to the system language.
            if (setting == null || System.Array.IndexOf(Codes, setting) < 0)
                return SystemLanguage();
            return setting;
        }

        /// <summary>True for any of the <see cref="Codes"/> values and <see cref="Auto"/>.</summary>
        public static bool IsValidSetting(string setting)
        {
            return setting == Auto || (setting != null && System.Array.IndexOf(Codes, setting) >= 0);
        }

        /// <summary>Native name of a code, for the UI language selector.</summary>
        public static string NativeName(string code)
        {
            int idx = System.Array.IndexOf(Codes, code);
            return idx < 0 ? code : NativeNames[idx];
        }

        /// <summary>Applies the setting (<see cref="Auto"/> included); true when the language changed.</summary>
        public static bool Apply(string setting)
        {
            string code = Resolve(setting);
            // A code not in Codes maps to column 0.
            int next = System.Math.Max(0, System.Array.IndexOf(Codes, code));
            bool changed = next != _index;
            _index = next;
            // The culture is refreshed even when the index is unchanged, because regional settings
            // may differ.
            _culture = CultureFor(code);
            if (!changed) return false;
            // One notification, never a PropertyChanged per key.
            Instance.PropertyChanged?.Invoke(Instance,
                new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            try { LanguageChanged?.Invoke(); }
            catch (Exception ex) { PluginLog.Warn("Language change: " + ex.Message); }
            return true;
        }

        private static System.Globalization.CultureInfo CultureFor(string code)
        {
            try
            {
                // Keep the Windows culture (regional settings) when it already
                // speaks this language — dates and separators stay as the
                // user expects on desktop.
                System.Globalization.CultureInfo current = System.Globalization.CultureInfo.CurrentCulture;
                // Keeps, for example, en-US regional formats when the language is en instead of
                // switching to en-GB.
                if (current.TwoLetterISOLanguageName == code) return current;
                switch (code)
                {
                    case "en": return System.Globalization.CultureInfo.GetCultureInfo("en-GB");
                    case "pt": return System.Globalization.CultureInfo.GetCultureInfo("pt-PT");
                    case "zh": return System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
                    case "hi": return System.Globalization.CultureInfo.GetCultureInfo("hi-IN");
                    default: return System.Globalization.CultureInfo.CreateSpecificCulture(code);
                }
            }
            catch (Exception) { return System.Globalization.CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// The language chosen in the installer window, or null when no valid file
        /// is there. <paramref name="stamp"/> changes whenever the file changes.
        /// </summary>
        public static string ReadInstallerLanguage(out long stamp)
        {
            stamp = 0;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(typeof(Loc).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return null;
                string path = System.IO.Path.Combine(dir, InstallerLanguageFile);
                if (!System.IO.File.Exists(path)) return null;
                // The file's write time in ticks, so callers can detect a rewrite without
                // comparing contents.
                stamp = System.IO.File.GetLastWriteTimeUtc(path).Ticks;
                string s = System.IO.File.ReadAllText(path).Trim().ToLowerInvariant();
                // Only a language code or auto is accepted; anything else reads as no choice.
                return IsValidSetting(s) ? s : null;
            }
            catch (Exception) { return null; }
        }
    }
}
