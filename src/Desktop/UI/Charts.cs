/*
 * Three WPF elements draw heart-rate visuals directly in OnRender instead of composing child
 * controls. HeroHrView stores the values passed to Update and invalidates itself, and its OnRender
 * picks a layout from Themes.Current.Id: id 1 gets a large number with a five-segment zone bar, id
 * 0 a 240-degree zone gauge, and any other id a heart-rate ring with an inner calorie ring.
 * LiveHrView keeps the most recent 300 samples passed to Add and plots them as a line chart.
 * ThemePreview switches the shared Themes.Current to its own id while it draws, then switches it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    public sealed class HeroHrView : FrameworkElement
    {
        /// <summary>
        /// A _zone of -1 means no zone is selected. _maxHr and _kcalGoal keep these defaults until
        /// the first call to Update.
        /// </summary>
        private int _hr, _zone = -1, _maxHr = 190, _kcalGoal = 500;
        private double _kcalToday;
        private string _zoneName = "";
        private Color _color = Themes.C(0xFF90A4AE);
        private IList<HeartRateZoneSetting> _zones = new List<HeartRateZoneSetting>();
        private string _subtitle = "";

        /// <summary>
        /// In this class, Height is set only here, from the theme that is current at construction.
        /// </summary>
        public HeroHrView() => Height = Themes.Current.Id == 1 ? 170 : 250;

        public void Update(int hr, int zone, string zoneName, Color color, IList<HeartRateZoneSetting> zones,
            int maxHr, double kcalToday, int kcalGoal, string subtitle)
        {
            _hr = hr; _zone = zone; _zoneName = zoneName ?? ""; _color = color;
            // Null zone lists and null strings are replaced with empty ones, so OnRender needs no
            // null checks. maxHr is raised to at least 100.
            _zones = zones ?? new List<HeartRateZoneSetting>(); _maxHr = Math.Max(100, maxHr);
            // kcalGoal is raised to at least 1, because the calorie ring divides by it.
            _kcalToday = kcalToday; _kcalGoal = Math.Max(1, kcalGoal); _subtitle = subtitle ?? "";
            InvalidateVisual();
        }

        private FormattedText Ft(string s, double size, Color c, FontFamily f, FontWeight w)
            => new FormattedText(s, Loc.Culture, FlowDirection.LeftToRight,
                new Typeface(f, FontStyles.Normal, w, FontStretches.Normal), size, Themes.B(c),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);

        /// <summary>
        /// Falls back to grey when the index is outside the configured zones or the colour string
        /// does not parse. This lets all five slots be drawn when fewer zones are configured.
        /// </summary>
        private Color ZoneColor(int i) => i < 0 || i >= _zones.Count
            ? Themes.C(0xFF90A4AE) : U.ParseColor(_zones[i].Color, Themes.C(0xFF90A4AE));

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            var th = Themes.Current;
            // A heart rate of zero or below shows as "--".
            string hrText = _hr > 0 ? _hr.ToString(CultureInfo.InvariantCulture) : "--";
            // Filling the whole area with a transparent brush makes the element hit-testable over
            // its full bounds, not only where content is drawn.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            if (th.Id == 1)
            {
                // big number + bottom zone bar
                var big = Ft(hrText, 84, th.Text, Themes.Number, FontWeights.SemiBold);
                dc.DrawText(big, new Point(4, 4));
                var unit = Ft("bpm", 20, th.Text2, Themes.Medium, FontWeights.Normal);
                // Offsets the unit by the difference in baselines so "bpm" sits on the same
                // baseline as the large number.
                dc.DrawText(unit, new Point(4 + big.Width + 8, 4 + big.Baseline - unit.Baseline));
                var zt = Ft(_zone >= 0 ? U.F("zone_fmt", _zone + 1) + " · " + _zoneName : _zoneName,
                    15, Themes.C(0xFF0B1220), Themes.Medium, FontWeights.SemiBold);
                if (_zoneName.Length > 0)
                {
                    // The pill is right-aligned with a 6 px margin: its X of w - width - 34 plus
                    // its width of width + 28 gives a right edge of w - 6.
                    var rect = new Rect(w - zt.Width - 34, 18, zt.Width + 28, 32);
                    dc.DrawRoundedRectangle(Themes.B(_color), null, rect, 16, 16);
                    dc.DrawText(zt, new Point(rect.X + 14, rect.Y + (32 - zt.Height) / 2));
                }
                var sub = Ft(_subtitle, 14, th.Text2, Themes.Body, FontWeights.Normal);
                sub.MaxTextWidth = Math.Max(10, w - 8);
                dc.DrawText(sub, new Point(6, 8 + big.Height));
                // zone indicator
                double y = h - 22, left = 6, barW = w - 12;
                int z1 = _zones.Count > 0 ? _zones[0].MinBpm : 95;
                int z2 = _zones.Count > 1 ? _zones[1].MinBpm : z1 + 19;
                // Builds a lower bound for the first zone: the first zone's minimum minus the
                // second zone's width (at least 10), but never below 30. With minimums 114 and 133
                // this is 114 - 19 = 95. With no zones configured it is 95 - 19 = 76.
                int fallMin = Math.Max(30, z1 - Math.Max(10, z2 - z1));
                // The five segments are always equal in width, whatever the bpm range of each
                // zone.
                double segW = barW / 5.0;
                for (int i = 0; i < 5; i++)
                {
                    double x = left + segW * i;
                    dc.DrawRoundedRectangle(Themes.B(Themes.WithAlpha(ZoneColor(i), (byte)(i == _zone ? 255 : 110))),
                        null, new Rect(x + 2, y, Math.Max(2, segW - 4), 10), 5, 5);
                }
                if (_hr > 0 && _zone >= 0 && _zone < 5)
                {
                    // Zone 0 uses fallMin as its lower bound, not its own MinBpm. Each zone ends
                    // at the next zone's MinBpm, and the last zone ends at _maxHr.
                    int zMin = _zone > 0 && _zone < _zones.Count ? _zones[_zone].MinBpm : fallMin;
                    int zMax = _zone + 1 < _zones.Count ? _zones[_zone + 1].MinBpm : _maxHr;
                    // Gives the marker's position inside its segment, clamped to 0..1, or centred
                    // when the bounds are degenerate. For example, 140 bpm in a zone spanning 133
                    // to 152 gives 7/19, about 0.37.
                    double frac = zMax > zMin ? Math.Max(0, Math.Min(1, (_hr - zMin) / (double)(zMax - zMin))) : .5;
                    // The 2 px inset and the width of at least 2 match the rounded rectangle of
                    // the segment, so the marker stays on the drawn bar.
                    double x = left + segW * _zone + 2 + frac * Math.Max(2, segW - 4);
                    dc.DrawEllipse(Themes.B(th.Text), new Pen(Themes.B(th.Card), 3), new Point(x, y + 5), 8, 8);
                }
                return;
            }

            // zone gauge (150 -> 390 degrees)
            double cx = w / 2;
            if (th.Id == 0)
            {
                // The radius fits both half the width and the height left for the text under the
                // dial, and is never below 40.
                double rr = Math.Max(40, Math.Min(w / 2 - 20, (h - 62) / 1.62));
                // The gauge centre is placed one radius plus 14 px below the top, leaving room for
                // the stroke above the arc.
                double goniaY = rr + 14;
                int z1 = _zones.Count > 0 ? _zones[0].MinBpm : 95;
                int z2 = _zones.Count > 1 ? _zones[1].MinBpm : z1 + 19;
                int fallMin = Math.Max(30, z1 - Math.Max(10, z2 - z1));
                double[] zLo = new double[5];
                double[] zHi = new double[5];
                for (int i = 0; i < 5; i++)
                {
                    // These bounds match the zone bar layout: zone 0 starts at fallMin, and the
                    // last zone ends at _maxHr.
                    zLo[i] = i > 0 && i < _zones.Count ? _zones[i].MinBpm : fallMin;
                    zHi[i] = i + 1 < _zones.Count ? _zones[i + 1].MinBpm : _maxHr;
                }
                double seg = 48.0;   // 150..390 over 5 zones
                // Maps a bpm value to an angle. Values at or below the first lower bound map to
                // 150 degrees. Other values use the first zone whose upper bound is above the
                // value, with zone 4 taking everything higher, and are interpolated inside that
                // zone's 48 degrees, so the result never exceeds 390. For example, 140 in zone 2
                // (133 to 152) gives 150 + 96 + 48 × 0.37, about 263.7. Math.Max(1, …) prevents
                // division by zero for an empty zone.
                Func<double, double> valDeg = v =>
                {
                    if (v <= zLo[0]) return 150;
                    for (int i = 0; i < 5; i++)
                    {
                        if (v < zHi[i] || i == 4)
                            return 150 + seg * i + seg * Math.Max(0, Math.Min(1, (v - zLo[i]) / Math.Max(1, zHi[i] - zLo[i])));
                    }
                    return 390;
                };
                // Each zone's background arc is trimmed by 1 degree at both ends, leaving small
                // gaps between zones.
                for (int i = 0; i < 5; i++)
                    DrawArc(dc, cx, goniaY, rr, 150 + seg * i + 1, 150 + seg * (i + 1) - 1,
                        new Pen(Themes.B(Themes.WithAlpha(ZoneColor(i), 70)), 14));
                if (_hr > 0)
                    DrawArc(dc, cx, goniaY, rr, 150, valDeg(_hr), new Pen(Themes.B(_color), 14));
                // ticks
                var tick = new Pen(Themes.B(Themes.C(0x33FFFFFF)), 1);
                // Draws 25 ticks, one every 10 degrees. Every fourth tick reaches 24 px inward
                // instead of 19.
                for (int i = 0; i <= 24; i++)
                {
                    double deg = 150 + 240.0 * i / 24;
                    // Screen Y points down, so angles run clockwise from the positive X axis. 150
                    // degrees is lower left, 390 is lower right, and the arc sweeps over the top.
                    double rad = deg * Math.PI / 180;
                    double r1 = rr - 14, r2 = rr - (i % 4 == 0 ? 24 : 19);
                    dc.DrawLine(tick, new Point(cx + r1 * Math.Cos(rad), goniaY + r1 * Math.Sin(rad)),
                        new Point(cx + r2 * Math.Cos(rad), goniaY + r2 * Math.Sin(rad)));
                }
                var bignum = Ft(hrText, Math.Min(78, rr * 0.62), _hr > 0 ? th.Text : th.Text3, Themes.Number, FontWeights.Bold);
                dc.DrawText(bignum, new Point(cx - bignum.Width / 2, goniaY - bignum.Height / 2 - 6));
                var bpm = Ft("BPM", 14, th.Accent, Themes.Medium, FontWeights.SemiBold);
                dc.DrawText(bpm, new Point(cx - bpm.Width / 2, goniaY + bignum.Height / 2 - 8));
                var pill = Ft((_zone >= 0 ? U.F("zone_fmt", _zone + 1) + " · " : "") + _zoneName.ToUpper(Loc.Culture),
                    15, _color, Themes.Medium, FontWeights.SemiBold);
                dc.DrawText(pill, new Point(cx - pill.Width / 2, goniaY + rr * 0.62));
                var subC = Ft(_subtitle, 13, th.Text3, Themes.Body, FontWeights.Normal);
                // Clamps the subtitle's Y so it never draws past the bottom edge.
                dc.DrawText(subC, new Point(cx - subC.Width / 2, Math.Min(h - subC.Height - 2, goniaY + rr * 0.62 + 24)));
                return;
            }

            // heart-rate ring + inner calorie-goal ring
            double ccx = w / 2, ccy = h / 2;
            double R = Math.Min(w / 2 - 20, h / 2 - 14);
            // The span is 359.9 rather than 360, because an arc whose start and end points are
            // identical draws nothing.
            DrawArc(dc, ccx, ccy, R, 0, 359.9, new Pen(Themes.B(Themes.C(0x1FFFFFFF)), 14));
            DrawArc(dc, ccx, ccy, R - 20, 0, 359.9, new Pen(Themes.B(Themes.C(0x14FFFFFF)), 10));
            if (_hr > 0)
            {
                // The ring fills as a fraction of _maxHr, with at least 2% so a small stub is
                // always visible. For example, 95 of 190 gives 0.5, which is an arc from the top
                // (-90) round to the bottom.
                double measP = Math.Max(0.02, Math.Min(1, _hr / (double)_maxHr));
                var measStroke = new Pen(Themes.B(_color), 14) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                DrawArc(dc, ccx, ccy, R, -90, -90 + 359.9 * measP, measStroke);
            }
            // The calorie fraction is clamped to 0..1, and the ring is skipped when less than 0.5%
            // would be drawn.
            double kP = Math.Max(0, Math.Min(1, _kcalToday / _kcalGoal));
            if (kP > 0.005)
            {
                var kc = new Pen(Themes.B(Themes.Kcal), 10) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                DrawArc(dc, ccx, ccy, R - 20, -90, -90 + 359.9 * kP, kc);
            }
            // heart icon with glow
            var leaf = Geometry.Parse("M12,21.35L10.55,20.03C5.4,15.36 2,12.27 2,8.5C2,5.41 4.42,3 7.5,3C9.24,3 10.91,3.81 12,5.08C13.09,3.81 14.76,3 16.5,3C19.58,3 22,5.41 22,8.5C22,12.27 18.6,15.36 13.45,20.03L12,21.35Z").Clone();
            double gs = 22;
            // Scales the 24-unit icon path down to 22 px and centres it horizontally, 0.55 of the
            // radius above the ring centre.
            leaf.Transform = new MatrixTransform(gs / 24, 0, 0, gs / 24, ccx - gs / 2, ccy - R * 0.55);
            // The radial glow is drawn at 35% opacity behind the heart. Pop ends that opacity
            // before the heart itself is drawn.
            dc.PushOpacity(.35);
            dc.DrawEllipse(new RadialGradientBrush(Themes.WithAlpha(_color, 200), Themes.WithAlpha(_color, 0)), null,
                new Point(ccx, ccy - R * 0.55 + gs / 2), gs, gs);
            dc.Pop();
            dc.DrawGeometry(Themes.B(_hr > 0 ? _color : th.Text3), null, leaf);
            var n1 = Ft(hrText, Math.Min(72, R * 0.6), th.Text, Themes.Number, FontWeights.SemiBold);
            dc.DrawText(n1, new Point(ccx - n1.Width / 2, ccy - n1.Height / 2 + 4));
            var n2 = Ft(_zoneName, 14, th.Text2, Themes.Medium, FontWeights.Normal);
            dc.DrawText(n2, new Point(ccx - n2.Width / 2, ccy + n1.Height / 2));
            var n3 = Ft(U.F("kcal_goal_ring_fmt", U.Kcal(_kcalToday), _kcalGoal), 12.5, Themes.Kcal2, Themes.Body, FontWeights.Normal);
            dc.DrawText(n3, new Point(ccx - n3.Width / 2, ccy + n1.Height / 2 + 20));
        }

        /// <summary>
        /// Draws a clockwise arc between two angles given in degrees from the positive X axis. A
        /// span of zero or less draws nothing, and spans over 180 set the large-arc flag. The
        /// geometry is frozen before it is drawn.
        /// </summary>
        private static void DrawArc(DrawingContext dc, double cx, double cy, double r, double fromDeg, double toDeg, Pen pen)
        {
            if (toDeg <= fromDeg) return;
            double f = fromDeg * Math.PI / 180, t = toDeg * Math.PI / 180;
            var p1 = new Point(cx + r * Math.Cos(f), cy + r * Math.Sin(f));
            var p2 = new Point(cx + r * Math.Cos(t), cy + r * Math.Sin(t));
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(p1, false, false);
                ctx.ArcTo(p2, new Size(r, r), 0, (toDeg - fromDeg) > 180, SweepDirection.Clockwise, true, false);
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }
    }

    /// <summary>
    /// A rolling heart-rate chart whose X scale is fixed to MaxPoints slots, so samples march
    /// leftward as new ones arrive.
    /// </summary>
    public sealed class LiveHrView : FrameworkElement
    {
        private readonly List<int> _values = new List<int>();
        private const int MaxPoints = 300;

        public LiveHrView() => Height = 150;

        public void Add(int hr)
        {
            _values.Add(hr);
            // Drops the oldest samples so at most MaxPoints remain.
            if (_values.Count > MaxPoints) _values.RemoveRange(0, _values.Count - MaxPoints);
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            var th = Themes.Current;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            var grid = new Pen(Themes.B(th.Id == 2 ? Themes.C(0x1AFFFFFF) : Themes.WithAlpha(th.Line, 120)), 1);
            for (int gI = 1; gI < 4; gI++)
                dc.DrawLine(grid, new Point(0, h * gI / 4), new Point(w, h * gI / 4));
            // Non-positive samples are skipped, and the line joins the valid samples on each side
            // of them. At least two valid samples are needed to draw the line.
            var valid = _values.Where(v => v > 0).ToList();
            if (valid.Count < 2) return;
            // The range is padded by 8 bpm each side, clamped to 30..240, and widened to at least
            // 30 bpm. For example, samples from 120 to 130 give 112..138, a span of 26, which
            // becomes 112..142.
            int min = Math.Max(30, valid.Min() - 8), max = Math.Min(240, valid.Max() + 8);
            if (max - min < 30) max = min + 30;
            double sx = w / (MaxPoints - 1);
            // Right-aligns the data. With 100 samples, start is 200, so the newest sample lands at
            // the right edge.
            int start = MaxPoints - _values.Count;
            var line = new StreamGeometry(); var fill = new StreamGeometry();
            Point last = default;
            using (var lc = line.Open()) using (var fc = fill.Open())
            {
                bool started = false;
                for (int i = 0; i < _values.Count; i++)
                {
                    int v = _values[i];
                    if (v <= 0) continue;
                    // Leaves 6 px of padding above and below the plotted line.
                    var p = new Point((start + i) * sx, h - 6 - (h - 12) * (v - min) / (double)(max - min));
                    if (!started)
                    {
                        lc.BeginFigure(p, false, false);
                        // The fill is a closed figure that starts on the bottom edge under the
                        // first point. Its segments are unstroked, so only the line figure shows a
                        // stroke.
                        fc.BeginFigure(new Point(p.X, h), true, true);
                        fc.LineTo(p, false, false);
                        started = true;
                    }
                    else { lc.LineTo(p, true, true); fc.LineTo(p, false, false); }
                    last = p;
                }
                // Drops the fill back down to the bottom edge under the newest point, closing the
                // area beneath the line.
                fc.LineTo(new Point(last.X, h), false, false);
            }
            line.Freeze(); fill.Freeze();
            dc.DrawGeometry(new LinearGradientBrush(Themes.WithAlpha(th.Chart, 90), Themes.WithAlpha(th.Chart, 0), 90), null, fill);
            dc.DrawGeometry(null, new Pen(Themes.B(th.Chart), 2.2) { LineJoin = PenLineJoin.Round }, line);
            // Marks the newest valid sample with a dot.
            dc.DrawEllipse(Themes.B(th.Chart), new Pen(Themes.B(th.Bg), 2), last, 5, 5);
            var lbl = new FormattedText(min + "–" + max + " bpm", Loc.Culture, FlowDirection.LeftToRight,
                new Typeface(Themes.Body, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 11,
                Themes.B(th.Text3), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(lbl, new Point(4, 2));
        }
    }

    /// <summary>
    /// A small mock-up of the main screen drawn in the colours of theme _id, used to preview that
    /// theme.
    /// </summary>
    public sealed class ThemePreview : FrameworkElement
    {
        private readonly int _id;
        public ThemePreview(int id) { _id = id; Height = 150; }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Only the width is checked here. A zero height still renders, against an empty clip.
            if (w <= 0) return;
            // Preview rendered with its own theme colors
            var previous = Themes.Current;
            // Themes.Set changes the shared current theme, which the Themes helpers below read.
            // The finally block restores the previous theme even if drawing throws.
            Themes.Set(_id);
            try
            {
            var th = Themes.Current;
            var rect = new Rect(0, 0, w, h);
            // Theme 0 gets nearly square corners (2 px) and the other themes 14 px. Pop at the end
            // removes this clip.
            dc.PushClip(new RectangleGeometry(rect, _id == 0 ? 2 : 14, _id == 0 ? 2 : 14));
            dc.DrawRectangle(Themes.WindowBackground(), null, rect);
            // The card leaves 36 px at the bottom for the mock tab bar.
            var card = new Rect(12, 12, w - 24, h - 48);
            dc.DrawRoundedRectangle(Themes.CardBrush(null), new Pen(Themes.CardBorder(null), 1), card,
                th.Radius / 2, th.Radius / 2);
            Color hrc = Themes.C(0xFFFFA726);
            var t1 = new FormattedText("128", Loc.Culture, FlowDirection.LeftToRight,
                new Typeface(Themes.Number, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 34,
                Themes.B(th.Text), VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Theme 1 imitates the zone bar layout, with the fourth segment fully opaque as if it
            // were the current zone.
            if (_id == 1)
            {
                dc.DrawText(t1, new Point(card.X + 14, card.Y + 12));
                dc.DrawRoundedRectangle(Themes.B(hrc), null, new Rect(card.Right - 70, card.Y + 16, 56, 18), 9, 9);
                for (int i = 0; i < 5; i++)
                    dc.DrawRoundedRectangle(Themes.B(Themes.WithAlpha(U.ParseColor(HeartRateZones.DefaultColors[i], hrc), (byte)(i == 3 ? 255 : 110))),
                        null, new Rect(card.X + 14 + i * (card.Width - 28) / 5.0, card.Bottom - 18, (card.Width - 28) / 5.0 - 4, 6), 3, 3);
            }
            else
            {
                double ccx = card.X + card.Width / 2, ccy = card.Y + card.Height / 2 + 4;
                double R = Math.Min(card.Width, card.Height) / 2 - 8;
                var arcBg = new EllipseGeometry(new Point(ccx, ccy), R, R);
                dc.DrawGeometry(null, new Pen(Themes.B(Themes.WithAlpha(th.Text, 30)), 7), arcBg);
                var arcPart = new StreamGeometry();
                using (var ctx = arcPart.Open())
                {
                    ctx.BeginFigure(new Point(ccx, ccy - R), false, false);
                    // Draws a quarter arc from the top of the ring round to its right side, as a
                    // sample progress stroke.
                    ctx.ArcTo(new Point(ccx + R, ccy), new Size(R, R), 0, false, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(null, new Pen(Themes.B(_id == 0 ? th.Primary : hrc), 7) { EndLineCap = PenLineCap.Round, StartLineCap = PenLineCap.Round }, arcPart);
                dc.DrawText(t1, new Point(ccx - t1.Width / 2, ccy - t1.Height / 2));
            }
            var tab = new Rect(12, h - 30, w - 24, 22);
            dc.DrawRoundedRectangle(Themes.B(th.NavBg), null, tab, _id == 0 ? 1 : 7, _id == 0 ? 1 : 7);
            // Draws five navigation dots, with the first shown as active. Theme 2 draws the active
            // dot in white instead of the primary colour.
            for (int i = 0; i < 5; i++)
                dc.DrawEllipse(Themes.B(i == 0 ? (_id == 2 ? Themes.C(0xFFFFFFFF) : th.Primary) : th.NavInactive), null,
                    new Point(tab.X + tab.Width * (i + .5) / 5, tab.Y + 11), 4, 4);
            dc.Pop();
            }
            finally { Themes.Set(previous.Id); }
        }
    }
}
