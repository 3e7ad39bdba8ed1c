/*
 * Keeps three fixed theme palettes, a static current theme switched through Set, and helpers that
 * turn the current theme into WPF brushes and font families. The font properties and brush methods
 * read Current each time they are called, so a Set affects only what is built afterwards, and
 * already-built elements keep the values they received. Colours are written as packed AARRGGBB
 * integers and unpacked by C. Fonts are copied from embedded resources to disk on first use and
 * cached by their family-list string.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>
    /// The three UI themes: Telemetry (square corners, Rajdhani body text and
    /// Orbitron numbers), Material (the default; rounded, Inter) and Glass
    /// (translucent cards, rounded, Montserrat Thin for numbers and headings).
    /// </summary>
    public sealed class AppTheme
    {
        /// <summary>
        /// Must equal the entry's index in All and one of the id constants, because Set indexes All
        /// by id and the getters below branch on Current.Id.
        /// </summary>
        public int Id;
        public Color Bg, Card, Card2, Line, Accent, Section;
        public Color Primary, Primary2, OnPrimary;
        public Color Text, Text2, Text3;
        public Color Chart, NavBg, NavActive, NavInactive;
        /// <summary>Card corner radius (0 = Telemetry's square corners).</summary>
        public double Radius;
        public bool UpperLabels;
        /// <summary>Font-size multiplier for the UI text. Telemetry's squared
        /// letterforms read smaller at the same size, so that theme runs
        /// slightly larger.</summary>
        public double TextScale = 1.0;
    }

    public static class Themes
    {
        public const int Telemetry = 0;
        public const int Material = 1;
        public const int Glass = 2;

        /// <summary>
        /// Order must match the constants Telemetry = 0, Material = 1 and Glass = 2.
        /// </summary>
        public static readonly AppTheme[] All = new[]
        {
            new AppTheme // Telemetry
            {
                Id = Telemetry,
                Bg = C(0xFF07090Du), Card = C(0xFF0F141Du), Card2 = C(0xFF1A2130u),
                Line = C(0xFF2A3140u), Accent = C(0xFF00E5FFu), Section = C(0xFF7D8798u),
                Primary = C(0xFFFF2D2Du), Primary2 = C(0xFFB3001Bu), OnPrimary = C(0xFFFFFFFFu),
                Text = C(0xFFE8ECF2u), Text2 = C(0xFFAEB7C6u), Text3 = C(0xFF6E7889u),
                Chart = C(0xFF00E5FFu), NavBg = C(0xFF0A0D13u), NavActive = C(0xFFFFFFFFu),
                NavInactive = C(0xFF5E6878u),
                Radius = 0, UpperLabels = true, TextScale = 1.06,
            },
            new AppTheme // Material
            {
                Id = Material,
                Bg = C(0xFF0B1220u), Card = C(0xFF121B2Du), Card2 = C(0xFF1A2540u),
                Line = C(0xFF2B3A5Cu), Accent = C(0xFF8AB4F8u), Section = C(0xFFE6EAF2u),
                Primary = C(0xFF8AB4F8u), Primary2 = C(0xFF8AB4F8u), OnPrimary = C(0xFF062E6Fu),
                Text = C(0xFFE6EAF2u), Text2 = C(0xFFA9B2C5u), Text3 = C(0xFF8D97ABu),
                Chart = C(0xFF8AB4F8u), NavBg = C(0xFF101828u), NavActive = C(0xFFE6EAF2u),
                NavInactive = C(0xFF8D97ABu),
                Radius = 20, UpperLabels = false, TextScale = 1.0,
            },
            new AppTheme // Glass
            {
                Id = Glass,
                Bg = C(0xFF0E1030u), Card = C(0x14FFFFFFu), Card2 = C(0x1FFFFFFFu),
                Line = C(0x26FFFFFFu), Accent = C(0xFF9FC5FFu), Section = C(0xA6FFFFFFu),
                Primary = C(0xFF1E88E5u), Primary2 = C(0xFF7C4DFFu), OnPrimary = C(0xFFFFFFFFu),
                Text = C(0xFFFFFFFFu), Text2 = C(0xB3FFFFFFu), Text3 = C(0x8CFFFFFFu),
                Chart = C(0xFF9FC5FFu), NavBg = C(0x1FFFFFFFu),
                NavActive = C(0xFF1B1446u), NavInactive = C(0x8CFFFFFFu),
                Radius = 22, UpperLabels = true, TextScale = 1.0,
            },
        };

        /// <summary>
        /// Material is active until the first Set call.
        /// </summary>
        public static AppTheme Current { get; private set; } = All[Material];

        /// <summary>
        /// A negative id falls back to Material, and a too-large id clamps to the last entry:
        /// Set(-1) gives Material, Set(5) gives min(2, 5) = 2, which is Glass.
        /// </summary>
        public static void Set(int id) =>
            Current = All[Math.Max(0, Math.Min(All.Length - 1, id < 0 ? Material : id))];

        public static string Name(int id)
        {
            // Any id other than Telemetry or Glass, including out-of-range ones, gets the Material
            // text.
            switch (id) { case Telemetry: return Loc.T("theme_telemetry"); case Glass: return Loc.T("theme_glass"); default: return Loc.T("theme_material"); }
        }

        public static string Description(int id)
        {
            switch (id) { case Telemetry: return Loc.T("theme_telemetry_desc"); case Glass: return Loc.T("theme_glass_desc"); default: return Loc.T("theme_material_desc"); }
        }

        /// <summary>
        /// Fixed colours that stay the same in every theme.
        /// </summary>
        public static readonly Color Kcal = C(0xFFFF7043u), Kcal2 = C(0xFFFFB74Du);
        public static readonly Color Red = C(0xFFEF5350u), Green = C(0xFF66BB6Au);

        /// <summary>
        /// The top byte is alpha, then red, green and blue; 0xFF00E5FF gives A 255, R 0, G 0xE5, B
        /// 0xFF.
        /// </summary>
        public static Color C(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

        public static SolidColorBrush B(Color c)
        {
            var b = new SolidColorBrush(c);
            // Frozen brushes are immutable, so they can be shared and used from other threads.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Keeps the RGB channels and replaces only the alpha.
        /// </summary>
        public static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

        /// <summary>
        /// Linear interpolation per channel, truncated to byte: t = 0 gives a, t = 1 gives b; with
        /// R 18 and 218 at t = 0.18, the result is 18 + 200 × 0.18 = 54.
        /// </summary>
        public static Color Blend(Color a, Color b, double t) => Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

        /// <summary>Fonts embedded as "ApexWatch.UiFonts.*" resources. They are
        /// copied once into the UiFonts folder under the app-data root and loaded
        /// as a FontFamily from that folder, with Segoe UI appended as fallback.
        /// A family can list several names ("Inter SemiBold,Inter"); the first
        /// available one is used.</summary>
        private static readonly Dictionary<string, FontFamily> FontCache = new Dictionary<string, FontFamily>();
        /// <summary>
        /// On a cache miss, copies every embedded font, not only the requested one, into the
        /// folder, then builds a family list such as "./#Inter SemiBold, ./#Inter, Segoe UI" from
        /// "Inter SemiBold,Inter". Each new family string repeats the copy pass, but the size check
        /// skips files already written.
        /// </summary>
        private static FontFamily UiFont(string families)
        {
            if (FontCache.TryGetValue(families, out var cached)) return cached;
            try
            {
                var dir = System.IO.Path.Combine(AppDataFolder.Root, "UiFonts");
                System.IO.Directory.CreateDirectory(dir);
                var asm = typeof(Themes).Assembly;
                foreach (var res in asm.GetManifestResourceNames())
                {
                    if (!res.StartsWith("ApexWatch.UiFonts.", StringComparison.Ordinal)) continue;
                    // The file name on disk is the resource name with the prefix removed.
                    var file = System.IO.Path.Combine(dir, res.Substring("ApexWatch.UiFonts.".Length));
                    using (var s = asm.GetManifestResourceStream(res))
                    {
                        if (s == null) continue;
                        // Skip files already copied with the same size.
                        if (System.IO.File.Exists(file) && new System.IO.FileInfo(file).Length == s.Length) continue;
                        // Writes the file when it is missing or its size differs, overwriting the
                        // old copy.
                        using (var fs = System.IO.File.Create(file)) s.CopyTo(fs);
                    }
                }
                // The base URI needs a trailing separator, otherwise "./#Name" references would
                // resolve against the parent folder.
                var folder = new Uri(dir.TrimEnd('\\') + "\\", UriKind.Absolute);
                var parts = families.Split(',');
                var list = "";
                foreach (var p in parts) list += (list.Length > 0 ? ", " : "") + "./#" + p.Trim();
                cached = new FontFamily(folder, list + ", Segoe UI"); // last-resort fallback
            }
            catch (Exception e)
            {
                PluginLog.Warn("UI font " + families + ": " + e.Message);
                // A failure is cached too, so the copy is not retried for this family string.
                cached = new FontFamily("Segoe UI");
            }
            // Stores both the loaded family and the fallback under the exact string passed in.
            FontCache[families] = cached;
            return cached;
        }

        public static FontFamily Body
        {
            get
            {
                // Material and Glass both use Inter for body text, and only Telemetry switches to
                // Rajdhani.
                if (Current.Id != Telemetry) return UiFont("Inter");
                return UiFont("Rajdhani Medium,Rajdhani");
            }
        }

        public static FontFamily Medium
        {
            get
            {
                if (Current.Id != Telemetry) return UiFont("Inter Medium,Inter");
                return UiFont("Rajdhani SemiBold,Rajdhani");
            }
        }

        public static FontFamily Bold
        {
            get
            {
                if (Current.Id == Telemetry) return UiFont("Rajdhani SemiBold,Rajdhani");
                // Glass headings and numbers use the thin Montserrat family, falling back to
                // Montserrat, then Segoe UI.
                if (Current.Id == Glass) return UiFont("Montserrat Thin SemiBold,Montserrat Thin,Montserrat");
                return UiFont("Inter SemiBold,Inter");
            }
        }

        public static FontFamily Number
        {
            get
            {
                if (Current.Id == Telemetry) return UiFont("Orbitron");
                if (Current.Id == Glass) return UiFont("Montserrat Thin SemiBold,Montserrat Thin,Montserrat");
                return UiFont("Inter SemiBold,Inter");
            }
        }

        public static FontFamily Title
        {
            get
            {
                // Non-Telemetry themes reuse Bold, so Glass titles get Montserrat Thin and
                // Material titles get Inter SemiBold.
                if (Current.Id != Telemetry) return Bold;
                return UiFont("Orbitron");
            }
        }

        /// <summary>
        /// Draws into a fixed 1000 × 700 canvas that Stretch.Fill scales to the window, so shapes
        /// stretch with the window's aspect ratio. Material returns its flat Bg brush.
        /// </summary>
        public static Brush WindowBackground()
        {
            var t = Current;
            if (t.Id == Glass)
            {
                // Dark blue gradient with three soft colour blooms (blue, violet,
                // orange).
                var dgg = new DrawingGroup();
                using (var dc = dgg.Open())
                {
                    var r = new Rect(0, 0, 1000, 700);
                    // An angle of 90 degrees runs the gradient from top to bottom.
                    dc.DrawRectangle(new LinearGradientBrush(C(0xFF0B1220u), C(0xFF150F35u), 90), null, r);
                    Blob(dc, r, 0.12, 0.12, 0.85, C(0x8C1E88E5u));
                    Blob(dc, r, 0.98, 0.45, 0.75, C(0x808E24AAu));
                    Blob(dc, r, 0.30, 0.98, 0.80, C(0x59FF7043u));
                }
                var dbg = new DrawingBrush(dgg) { Stretch = Stretch.Fill };
                dbg.Freeze();
                return dbg;
            }
            if (t.Id != Telemetry) return B(t.Bg);
            var g = new DrawingGroup();
            using (var dc = g.Open())
            {
                var r = new Rect(0, 0, 1000, 700);
                // Dark base with a faint diagonal mesh and a red bloom.
                dc.PushClip(new RectangleGeometry(r));
                dc.DrawRectangle(B(C(0xFF07090Du)), null, r);

                var mesh = new System.Windows.Media.Pen(B(C(0x07FFFFFFu)), 1);
                for (double c = -700; c < 1000; c += 14)
                    dc.DrawLine(mesh, new Point(c, 700), new Point(c + 700, 0));

                // Red bloom anchored to the top-right corner.
                var red = new RadialGradientBrush(C(0x33FF2D2Du), C(0x00FF2D2Du))
                {
                    Center = new Point(0.85, 0.0), GradientOrigin = new Point(0.85, 0.0),
                    RadiusX = 0.6, RadiusY = 0.8,
                };
                // Brush coordinates are relative to the canvas, so the bloom centre sits at 85% of
                // the width on the top edge.
                dc.DrawRectangle(red, null, r);
                // Pops the clip pushed above.
                dc.Pop();
            }
            var db = new DrawingBrush(g) { Stretch = Stretch.Fill };
            db.Freeze();
            return db;
        }

        /// <summary>
        /// Cx, cy and radius are fractions of the canvas. RadiusY is scaled by width/height so the
        /// blob is round before stretching: radius 0.85 gives RadiusY ≈ 1.21, and both come to 850
        /// units.
        /// </summary>
        private static void Blob(DrawingContext dc, Rect r, double cx, double cy, double radius, Color color)
        {
            var brush = new RadialGradientBrush(color, WithAlpha(color, 0))
            {
                Center = new Point(cx, cy),
                GradientOrigin = new Point(cx, cy),
                RadiusX = radius,
                RadiusY = radius * r.Width / r.Height,
            };
            dc.DrawRectangle(brush, null, r);
        }

        public static Brush CardBrush(Color? tint = null)
        {
            var t = Current;
            if (t.Id == Telemetry)
                return new LinearGradientBrush(tint != null ? Blend(C(0xFF121722u), tint.Value, 0.18) : C(0xFF121722u), C(0xFF0C1017u), 90);
            if (t.Id == Glass)
                return B(tint != null ? WithAlpha(tint.Value, 0x33) : t.Card);
            // Material blends 22% of the tint into its Card colour.
            return B(tint != null ? Blend(t.Card, tint.Value, 0.22) : t.Card);
        }

        public static Brush CardBorder(Color? tint = null)
        {
            var t = Current;
            // Telemetry borders use the tint at alpha 0x66, or a fixed dark line without a tint.
            if (t.Id == Telemetry) return B(tint != null ? WithAlpha(tint.Value, 0x66) : C(0xFF1E2533u));
            // Glass ignores the tint for borders.
            if (t.Id == Glass) return B(C(0x2EFFFFFFu));
            // Without a tint, Material cards get a fully transparent border.
            return B(tint != null ? WithAlpha(tint.Value, 0x55) : C(0x00000000u));
        }

        public static Brush ButtonBrush(bool primary)
        {
            var t = Current;
            // Secondary buttons are translucent white on Glass and Card2 elsewhere.
            if (!primary) return B(t.Id == Glass ? C(0x1FFFFFFFu) : t.Card2);
            // Primary buttons on Glass and Telemetry get a left-to-right gradient from Primary to
            // Primary2, while Material gets a flat Primary.
            if (t.Id == Glass || t.Id == Telemetry) return new LinearGradientBrush(t.Primary, t.Primary2, 0);
            return B(t.Primary);
        }
    }
}
