/*
 * Builds the WPF elements that panel pages assemble themselves, styling each one from the active
 * theme read through T at the moment it is created. Elements made earlier keep the brushes, sizes
 * and fonts they were built with. ApplyTheme instead writes theme-derived values into a resource
 * dictionary under Aw.* keys, so controls that look those keys up follow the skin. The layout
 * helpers (Stack, Row, Columns, LabeledRow, Card) nest the element factories, and every control
 * callback runs through Safe, so a failing handler is logged rather than thrown. The parsing and
 * formatting helpers try Loc.Culture first and fall back to the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>
    /// Shorthand window factories: everything the panel pages need is built here.
    /// Deliberately low-level — pages assemble their own layout out of these.
    /// </summary>
    public static class U
    {
        public static ApexWatchPlugin Hub => ApexWatchPlugin.Instance;

        /// <summary>The active theme — reflects the chosen skin in every control made below.</summary>
        public static AppTheme T => Themes.Current;

        /// <summary>
        /// The skin is shared Aw.* theme resources, so recolouring them restyles everything
        /// that reads them.
        /// </summary>
        public static void ApplyTheme(ResourceDictionary r)
        {
            // Reads the theme once so that every entry written below comes from the same theme
            // object.
            var t = T;
            r["Aw.Text"] = Themes.B(t.Text);
            r["Aw.Text2"] = Themes.B(t.Text2);
            r["Aw.Text3"] = Themes.B(t.Text3);
            // Theme id 2 replaces the theme's own Card2, Popup and Input colours with fixed
            // colours. Every other theme uses its own fields.
            r["Aw.Card2"] = Themes.B(t.Id == 2 ? Themes.C(0x26FFFFFF) : t.Card2);
            r["Aw.Line"] = Themes.B(t.Line);
            r["Aw.Accent"] = Themes.B(t.Accent);
            r["Aw.Popup"] = Themes.B(t.Id == 2 ? Themes.C(0xFF1A1F4A) : t.Card);
            r["Aw.Primary"] = Themes.B(t.Primary);
            r["Aw.OnPrimary"] = Themes.B(t.OnPrimary);
            // Outside theme id 2, the input background is Blend of the theme's Bg and Card with
            // weight 0.5.
            r["Aw.Input"] = Themes.B(t.Id == 2 ? Themes.C(0x1AFFFFFF) : Themes.Blend(t.Bg, t.Card, 0.5));
            // Button and input corner radii depend on the skin.
            r["Aw.ButtonRadius"] = new CornerRadius(t.Id == 0 ? 2 : t.Id == 2 ? 18 : 12);
            // Buttons get radius 2 under id 0, 18 under id 2 and 12 otherwise. Inputs get 2 under
            // id 0 and 8 otherwise.
            r["Aw.InputRadius"] = new CornerRadius(t.Id == 0 ? 2 : 8);
            // The theme's two stock faces ride in the same dictionary as the colours,
            // so controls using them through DynamicResource pick the skin up.
            r["Aw.FontBody"] = Themes.Body;
            r["Aw.FontMedium"] = Themes.Medium;
        }

        /// <summary>The active UI language's string for a key.</summary>
        public static string S(string key) => Loc.T(key);
        /// <summary>
        /// Looks up the localized format string for the key and fills it with the arguments through
        /// Loc.F.
        /// </summary>
        public static string F(string key, params object[] args) => Loc.F(key, args);

        // ---- Typography ----

        public static TextBlock Text(string s, double size = 14, Color? color = null, FontFamily font = null, FontWeight? weight = null)
        {
            // Every size is multiplied by the theme's TextScale, so a 14 with a scale of 1.2
            // renders at 16.8. A null string becomes empty, and text wraps by default.
            return new TextBlock
            {
                Text = s ?? "",
                FontSize = size * T.TextScale,
                Foreground = Themes.B(color ?? T.Text),
                FontFamily = font ?? Themes.Body,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Small muted text in the theme's Text3 colour, with 2 above and 6 below to separate it
        /// from the controls around it.
        /// </summary>
        public static TextBlock Hint(string s, double size = 12.5)
        {
            var t = Text(s, size, T.Text3);
            t.Margin = new Thickness(0, 2, 0, 6);
            return t;
        }

        /// <summary>Instrument-style numeral (HR, speed, FTP) in the theme's data font.</summary>
        public static TextBlock Number(string s, double size, Color? color = null)
        {
            var t = Text(s, size, color, Themes.Number, FontWeights.SemiBold);
            // Single-line instrument values must never wrap in a split window —
            // a wrapped "--" renders its hyphens stacked. Paragraphs elsewhere still wrap via Text().
            t.TextWrapping = TextWrapping.NoWrap;
            return t;
        }

        public static TextBlock Section(string s)
        {
            // With UpperLabels the heading is upper-cased in Loc.Culture and drawn at 12.5.
            // Otherwise it keeps its case and is drawn at 16.
            bool upper = T.UpperLabels;
            var t = Text(upper ? (s ?? "").ToUpper(Loc.Culture) : s, upper ? 12.5 : 16,
                T.Section, Themes.Bold, FontWeights.SemiBold);
            t.Margin = new Thickness(0, 0, 0, 10);
            return t;
        }

        // ---- Cards and rows ----

        public static Border Card(UIElement content, Color? tint = null, Thickness? padding = null)
        {
            var t = T;
            // The border is 0 thick only for theme id 1 on an untinted card, and a tinted card
            // always gets 1. The bottom margin of 14 spaces cards stacked one under another.
            var b = new Border
            {
                Background = Themes.CardBrush(tint),
                BorderBrush = Themes.CardBorder(tint),
                BorderThickness = new Thickness(t.Id == 1 && tint == null ? 0 : 1),
                CornerRadius = new CornerRadius(t.Radius),
                Padding = padding ?? new Thickness(20, 18, 20, 18),
                Margin = new Thickness(0, 0, 0, 14),
                Child = content
            };
            // The clip depends on the actual size, which is still 0 before layout. It is therefore
            // built on Loaded and rebuilt on every SizeChanged.
            if (t.Id == 0) // Arcade — top-right corner notched off.
            {
                b.Clip = null;
                b.Loaded += (s, e) => ClipCut(b);
                b.SizeChanged += (s, e) => ClipCut(b);
            }
            return b;
        }

        /// <summary>Arcade's tile corner: top-right notched off.</summary>
        static void ClipCut(Border b)
        {
            // Traces a five-point outline with a diagonal cut of 14 at the top-right corner. For
            // 200×100 the points are (0,0), (186,0), (200,14), (200,100) and (0,100). A zero size
            // returns early and leaves the current clip as it is.
            double w = b.ActualWidth, h = b.ActualHeight, c = 14;
            if (w <= 0 || h <= 0) return;
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                gc.BeginFigure(new Point(0, 0), true, true);
                gc.LineTo(new Point(w - c, 0), false, false);
                gc.LineTo(new Point(w, c), false, false);
                gc.LineTo(new Point(w, h), false, false);
                gc.LineTo(new Point(0, h), false, false);
            }
            // Freezing makes the geometry immutable, so WPF does not track it for changes.
            g.Freeze();
            b.Clip = g;
        }

        public static StackPanel Stack(params UIElement[] children)
        {
            var s = new StackPanel();
            // Null children are skipped, so callers can pass optional elements inline.
            foreach (var c in children) if (c != null) s.Children.Add(c);
            return s;
        }

        public static StackPanel Row(params UIElement[] children)
        {
            var s = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var c in children) if (c != null) s.Children.Add(c);
            return s;
        }

        /// <summary>Label left, control right — the workhorse settings row. Trailing
        /// colons are stripped: every caller passes "Name:", and the stock RU/ES resource
        /// strings carry that colon themselves ("Имя для входа:") — rendering both gave
        /// "Имя для входа::". The colon is adornment, not content.</summary>
        public static Grid LabeledRow(string label, UIElement control, double labelWidth = 0)
        {
            var g = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            // With a labelWidth the label gets that fixed width and the control fills the rest.
            // Without one the label takes the spare space and the control sizes to its content.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = labelWidth > 0 ? new GridLength(labelWidth) : new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = labelWidth > 0 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            // Trailing spaces go too, so "Name: " becomes "Name". The full-width colon is also
            // stripped.
            var l = Text((label ?? "").TrimEnd(':', '：', ' '), 14, T.Text2);
            l.Margin = new Thickness(0, 0, 12, 0);
            g.Children.Add(l);
            // Only an auto-sized control is widened to at least 180, and Math.Max keeps any larger
            // MinWidth already set.
            if (control is FrameworkElement f && labelWidth <= 0) f.MinWidth = Math.Max(f.MinWidth, 180);
            Grid.SetColumn(control, 1);
            g.Children.Add(control);
            return g;
        }

        public static Grid Columns(int count, params UIElement[] children)
        {
            var g = new Grid();
            // Creates equal-width columns and fills them row by row. With count 3, index 4 lands
            // in row 1, column 1.
            for (int i = 0; i < count; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < children.Length; i++)
            {
                var c = children[i];
                // A null child is skipped but still uses up its index, so it leaves an empty cell.
                if (c == null) continue;
                int row = i / count;
                while (g.RowDefinitions.Count <= row) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetColumn(c, i % count);
                Grid.SetRow(c, row);
                // Replaces any existing margin. Inner edges get 7 each, making a gap of 14 between
                // neighbours, and the outer edges of a row get 0.
                if (c is FrameworkElement f) f.Margin = new Thickness(i % count == 0 ? 0 : 7, 0, i % count == count - 1 ? 0 : 7, 0);
                g.Children.Add(c);
            }
            return g;
        }

        public static Border Divider()
        {
            return new Border { Height = 1, Background = Themes.B(T.Line), Margin = new Thickness(0, 10, 0, 10) };
        }

        // ---- Controls ----

        public static Button Button(string label, Action click, bool primary = false, string icon = null)
        {
            var t = T;
            var b = new Button
            {
                Background = Themes.ButtonBrush(primary),
                Foreground = Themes.B(primary ? t.OnPrimary : t.Text),
                Margin = new Thickness(0, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Under theme id 0, secondary buttons get a 1-pixel outline in the Line colour.
            if (t.Id == 0 && !primary)
            {
                b.BorderBrush = Themes.B(t.Line);
                b.BorderThickness = new Thickness(1);
            }
            SetButtonContent(b, label, icon, primary);
            // A null click attaches no handler. Otherwise the action runs inside Safe.
            if (click != null) b.Click += (s, e) => Safe(click);
            return b;
        }

        /// <summary>
        /// Replaces the button's whole Content, so it also works for relabelling a button after it
        /// has been created.
        /// </summary>
        public static void SetButtonContent(Button b, string label, string icon, bool primary)
        {
            var t = T;
            // Arcade caps button labels; the rest keep sentence case.
            string shown = (t.UpperLabels && t.Id == 0) ? (label ?? "").ToUpper(Loc.Culture) : label;
            var txt = new TextBlock
            {
                Text = shown,
                FontFamily = Themes.Medium,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (icon == null) { b.Content = txt; return; }
            // The icon takes the same foreground as the label and sits 8 to its left.
            var ico = Icon(icon, primary ? t.OnPrimary : t.Text, 15);
            ico.Margin = new Thickness(0, 0, 8, 0);
            b.Content = Row(ico, txt);
        }

        public static CheckBox Switch(string label, bool value, Action<bool> changed)
        {
            // IsChecked is set before the handlers are attached, so the starting value does not
            // call changed.
            var c = new CheckBox
            {
                Content = Text(label, 14, T.Text),
                IsChecked = value
            };
            // Checking and unchecking report to the same callback, passing true or false.
            c.Checked += (s, e) => Safe(() => changed(true));
            c.Unchecked += (s, e) => Safe(() => changed(false));
            return c;
        }

        public static ComboBox Combo(IList<string> items, int selected, Action<int> changed, double width = 260)
        {
            var c = new ComboBox { Width = width, HorizontalAlignment = HorizontalAlignment.Left, MaxDropDownHeight = 420 };
            foreach (var item in items)
                c.Items.Add(new ComboBoxItem { Content = item });
            // Clamps the selection: 7 with three items gives 2, and -5 or an empty list gives -1,
            // meaning nothing selected. It is set before the handler is attached, so no callback
            // fires for it.
            c.SelectedIndex = Math.Max(-1, Math.Min(items.Count - 1, selected));
            // A drop to index -1 is not reported to the callback.
            c.SelectionChanged += (s, e) => { if (c.SelectedIndex >= 0) Safe(() => changed(c.SelectedIndex)); };
            return c;
        }

        public static TextBox Edit(string value, double width = 120)
        {
            return new TextBox { Text = value ?? "", Width = width, HorizontalAlignment = HorizontalAlignment.Left };
        }

        /// <summary>Labeled slider with a live value readout.</summary>
        public static FrameworkElement SliderRow(string label, double min, double max, double value, double step,
            Func<double, string> format, Action<double> changed)
        {
            // The value snaps to multiples of step, and LargeChange moves five steps at once.
            // Value is set before ValueChanged is hooked, so the starting value is not reported.
            var slider = new Slider { Minimum = min, Maximum = max, Value = value, SmallChange = step,
                LargeChange = step * 5, TickFrequency = step, IsSnapToTickEnabled = true, Width = 240 };
            var readout = Text(format(value), 13.5, T.Accent, Themes.Medium);
            readout.Width = 70;
            readout.Margin = new Thickness(10, 0, 0, 0);
            slider.ValueChanged += (s, e) =>
            {
                // The readout updates before the callback, so it still shows the new value if the
                // callback throws inside Safe.
                readout.Text = format(slider.Value);
                Safe(() => changed(slider.Value));
            };
            var panel = Row(slider, readout);
            return LabeledRow(label, panel);
        }

        // ---- Icons ----

        /// <summary>Vector icon from a simple path-data string (SVG `d` attribute).</summary>
        public static FrameworkElement Icon(string pathData, Color color, double size)
        {
            // Geometry.Parse throws on malformed path data. Uniform stretch scales the shape to
            // fit the size×size box without distorting it.
            var path = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(pathData),
                Fill = Themes.B(color),
                Stretch = Stretch.Uniform,
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center
            };
            return path;
        }

        /// <summary>Big numeric stat for HUD-style pages.</summary>
        public static StackPanel Stat(string label, out TextBlock value, Color? valueColor = null, double size = 26)
        {
            // The value starts as the "--" placeholder. Callers keep the out TextBlock and set its
            // Text later.
            var l = Text(T.UpperLabels ? label.ToUpper(Loc.Culture) : label, 11.5, T.Text3, Themes.Medium);
            value = Number("--", size, valueColor ?? T.Text);
            return Stack(l, value);
        }

        // ---- Game art ----

        /// <summary>Square game image, scaled with high-quality resampling.</summary>
        public static Image GameImage(ImageSource src, double size)
        {
            var img = new Image
            {
                Source = src,
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            // High-quality resampling keeps cover art smooth when it is scaled down to small
            // sizes.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }

        /// <summary>Rounded icon tile: the game image when provided, otherwise a controller glyph.</summary>
        public static Border GameIcon(ImageSource src, double size)
        {
            // The image fills 78% of the tile and the fallback glyph 50%. For a 40 tile that gives
            // a 31.2 image or a 20 glyph.
            UIElement inner = src != null
                ? GameImage(src, size * 0.78)
                : Icon("M7,6H17A6,6 0 0,1 23,12A6,6 0 0,1 17,18C15.22,18 13.63,17.23 12.53,16H11.47C10.37,17.23 8.78,18 7,18A6,6 0 0,1 1,12A6,6 0 0,1 7,6M6,9V11H4V13H6V15H8V13H10V11H8V9H6M15.5,12A1.5,1.5 0 0,0 14,13.5A1.5,1.5 0 0,0 15.5,15A1.5,1.5 0 0,0 17,13.5A1.5,1.5 0 0,0 15.5,12M18.5,9A1.5,1.5 0 0,0 17,10.5A1.5,1.5 0 0,0 18.5,12A1.5,1.5 0 0,0 20,10.5A1.5,1.5 0 0,0 18.5,9Z",
                    T.Text3, size * 0.5);
            // The corner radius is 2 under theme id 0 and a quarter of the size otherwise, so 10
            // for a 40 tile.
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(T.Id == 0 ? 2 : size * 0.25),
                Background = Themes.B(T.Id == 2 ? Themes.C(0x1FFFFFFF) : T.Card2),
                Child = inner,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Every UI handler runs through here: an exception is logged instead of
        /// escaping, which keeps the app alive.
        /// </summary>
        public static void Safe(Action a)
        {
            // Any exception from the action is caught and logged under "UI action". Nothing is
            // rethrown, so the caller continues.
            try { a(); }
            catch (Exception ex) { PluginLog.Error("UI action", ex); }
        }

        public static bool TryInt(string s, out int value)
        {
            // NumberStyles.Integer allows surrounding whitespace and a sign but not group
            // separators, so "1,000" fails both attempts.
            var trimmed = (s ?? "").Trim();
            // Current-culture first, then the invariant culture.
            if (int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, Loc.Culture, out value))
                return true;
            return int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        public static bool TryDouble(string s, out double value)
        {
            var trimmed = (s ?? "").Trim();
            // The fallback turns commas into dots before parsing with the invariant culture. Where
            // the current culture uses a dot, "2,5" fails the first parse, then reads as 2.5.
            return double.TryParse(trimmed, System.Globalization.NumberStyles.Float, Loc.Culture, out value)
                || double.TryParse(trimmed.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        public static string Duration(double seconds)
        {
            // Negative input is clamped to 0. 3725 s gives "1:02:05", and 65 s gives "1:05". Whole
            // hours come from TotalHours, so 25 hours shows as "25:00:00" rather than wrapping
            // into days.
            var ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return ts.TotalHours >= 1 ? ((int)ts.TotalHours) + ":" + ts.ToString(@"mm\:ss") : ts.ToString(@"m\:ss");
        }

        public static string Hours(double seconds)
        {
            // Rounds to whole minutes using Math.Round's round-half-to-even. 5430 s is 90.5
            // minutes and rounds to 90, which is shown through the hours-and-minutes format as 1
            // and 30.
            int m = (int)Math.Round(Math.Max(0, seconds) / 60.0);
            if (m < 60) return F("game_time_m_fmt", m);
            return F("game_time_hm_fmt", m / 60, m % 60);
        }

        /// <summary>
        /// Rounds half to even, so 2.5 gives "2". The "0" format writes the number without group
        /// separators.
        /// </summary>
        public static string Kcal(double kcal) => Math.Round(kcal).ToString("0", Loc.Culture);

        /// <summary>
        /// Returns fallback whenever HeartRateZones cannot parse the string.
        /// </summary>
        public static Color ParseColor(string hex, Color fallback) =>
            HeartRateZones.TryParseColor(hex, out var c) ? c : fallback;
    }
}
