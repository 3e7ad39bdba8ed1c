using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.UI;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// The heart rate of one session over its time, drawn on the user's zone bands. Stretches with
    /// the game in the background are shaded, and a missing reading (0 bpm) breaks the line.
    /// </summary>
    public sealed class HeartRateChart : FrameworkElement
    {
        private const double Left = 38, Bottom = 22, Top = 6, Right = 8;
        private IList<HeartRateZoneSetting> _zones = new List<HeartRateZoneSetting>();
        private SessionData _data;
        private bool _live;

        public void SetZones(IList<HeartRateZoneSetting> zones)
        {
            _zones = zones ?? new List<HeartRateZoneSetting>();
            InvalidateVisual();
        }

        /// <summary>Shows a session. <paramref name="live"/> says it is still being recorded:
        /// its newest reading is then marked with a dot, as the live view marks it.</summary>
        public void SetData(SessionData data, bool live)
        {
            _data = data; _live = live;
            InvalidateVisual();
        }

        private FormattedText Ft(string s, double size, Color c)
            => new FormattedText(s, Loc.Culture, FlowDirection.LeftToRight,
                new Typeface(Themes.Body, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size,
                Themes.B(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            var th = Themes.Current;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            // Hr may be shorter than T in a damaged file; only the samples both lists hold count.
            int n = _data == null ? 0 : Math.Min(_data.T.Count, _data.Hr.Count);
            int min = int.MaxValue, max = 0;
            for (int i = 0; i < n; i++)
            {
                int v = _data.Hr[i];
                if (v <= 0) continue;
                min = Math.Min(min, v); max = Math.Max(max, v);
            }
            if (max == 0)
            {
                var empty = Ft(U.S("chart_no_hr"), 14 * th.TextScale, th.Text3);
                dc.DrawText(empty, new Point((w - empty.Width) / 2, (h - empty.Height) / 2));
                return;
            }

            // The range covers the readings and every zone threshold, with 10 bpm to spare on each
            // side, so the bands above and below the trace stay in view.
            foreach (var z in _zones) { min = Math.Min(min, z.MinBpm); max = Math.Max(max, z.MinBpm); }
            double lo = Math.Max(0, min - 10), hi = max + 10;
            double t0 = _data.T[0], t1 = Math.Max(_data.T[n - 1], t0 + 1);
            double pw = Math.Max(1, w - Left - Right), ph = Math.Max(1, h - Top - Bottom);
            Func<double, double> X = t => Left + pw * (t - t0) / (t1 - t0);
            Func<double, double> Y = v => Top + ph * (hi - v) / (hi - lo);

            // Zone bands: each zone runs from its own minimum up to the next zone's (the last one
            // to the top of the chart). Below zone 1 there is no band.
            for (int i = 0; i < _zones.Count; i++)
            {
                double from = Math.Max(lo, _zones[i].MinBpm);
                double to = i + 1 < _zones.Count ? Math.Min(hi, _zones[i + 1].MinBpm) : hi;
                if (to <= from) continue;
                var c = HeartRateZones.ColorOrDefault(_zones[i].Color, th.Text3);
                dc.DrawRectangle(Themes.B(Themes.WithAlpha(c, 38)), null, new Rect(Left, Y(to), pw, Y(from) - Y(to)));
            }

            // Background-game stretches: from the first sample with Pit == 1 to the first one
            // after it without.
            var shade = Themes.B(Themes.WithAlpha(th.Text3, 50));
            int pits = Math.Min(n, _data.Pit.Count);
            for (int i = 0; i < pits; i++)
            {
                if (_data.Pit[i] != 1) continue;
                int j = i;
                while (j + 1 < pits && _data.Pit[j + 1] == 1) j++;
                double x1 = X(_data.T[i]), x2 = X(_data.T[Math.Min(j + 1, n - 1)]);
                dc.DrawRectangle(shade, null, new Rect(x1, Top, Math.Max(1, x2 - x1), ph));
                i = j;
            }

            // Bpm grid and labels every 10 bpm, or every 20 when the range is wide.
            var grid = new Pen(Themes.B(Themes.WithAlpha(th.Line, 120)), 1);
            int step = hi - lo > 100 ? 20 : 10;
            for (int v = (int)Math.Ceiling(lo / step) * step; v <= hi; v += step)
            {
                dc.DrawLine(grid, new Point(Left, Y(v)), new Point(Left + pw, Y(v)));
                var lbl = Ft(v.ToString(CultureInfo.InvariantCulture), 11, th.Text3);
                dc.DrawText(lbl, new Point(Left - lbl.Width - 6, Y(v) - lbl.Height / 2));
            }

            // Time labels: the smallest round step that leaves about 70 px between labels. A
            // session of an hour or more is labelled h:mm, a shorter one m:ss.
            double span = t1 - t0, tStep = 3600;
            foreach (double s in new double[] { 15, 30, 60, 120, 300, 600, 900, 1800, 3600 })
                if (pw * s / span >= 70) { tStep = s; break; }
            bool hours = span >= 3600;
            for (double t = Math.Ceiling(t0 / tStep) * tStep; t <= t1; t += tStep)
            {
                var ts = TimeSpan.FromSeconds(t);
                string text = hours ? (int)ts.TotalHours + ":" + ts.ToString(@"mm") : (int)ts.TotalMinutes + ":" + ts.ToString(@"ss");
                var lbl = Ft(text, 11, th.Text3);
                dc.DrawLine(grid, new Point(X(t), Top + ph), new Point(X(t), Top + ph + 4));
                dc.DrawText(lbl, new Point(Math.Min(w - lbl.Width, Math.Max(0, X(t) - lbl.Width / 2)), Top + ph + 5));
            }

            // The line: a reading of 0 ends the current figure, so a gap stays a gap.
            var line = new StreamGeometry();
            Point last = default;
            using (var lc = line.Open())
            {
                bool open = false;
                for (int i = 0; i < n; i++)
                {
                    int v = _data.Hr[i];
                    if (v <= 0) { open = false; continue; }
                    last = new Point(X(_data.T[i]), Y(v));
                    if (!open) { lc.BeginFigure(last, false, false); open = true; }
                    else lc.LineTo(last, true, true);
                }
            }
            line.Freeze();
            dc.DrawGeometry(null, new Pen(Themes.B(th.Chart), 2) { LineJoin = PenLineJoin.Round }, line);
            // A session still being recorded gets its newest reading marked.
            if (_live) dc.DrawEllipse(Themes.B(th.Chart), new Pen(Themes.B(th.Bg), 2), last, 5, 5);
        }
    }
}
