using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.UI;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// The calorie trend: one bar per period, scaled to the largest, with the period's label under
    /// it and its kcal above it.
    /// </summary>
    public sealed class KcalBarChart : FrameworkElement
    {
        private IList<KcalBar> _bars = new List<KcalBar>();

        public void SetData(IList<KcalBar> bars)
        {
            _bars = bars ?? new List<KcalBar>();
            InvalidateVisual();
        }

        private FormattedText Ft(string s, double size, Color c, FontFamily f)
            => new FormattedText(s, Loc.Culture, FlowDirection.LeftToRight,
                new Typeface(f, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), size,
                Themes.B(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0 || _bars.Count == 0) return;
            var th = Themes.Current;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            // The top leaves room for the value text, the bottom for the label. A chart of zeros
            // keeps max at 1 so nothing divides by zero.
            const double top = 20, bottom = 22;
            double max = 1;
            foreach (var b in _bars) max = Math.Max(max, b.Value);
            double slot = w / _bars.Count, barW = Math.Max(2, Math.Min(48, slot * 0.6));
            double baseY = h - bottom, ph = Math.Max(1, baseY - top);
            var bar = Themes.B(Themes.Kcal);
            dc.DrawLine(new Pen(Themes.B(th.Line), 1), new Point(0, baseY), new Point(w, baseY));

            for (int i = 0; i < _bars.Count; i++)
            {
                double cx = slot * (i + .5), v = Math.Max(0, _bars[i].Value);
                double bh = ph * v / max;
                if (bh > 0)
                    dc.DrawRoundedRectangle(bar, null, new Rect(cx - barW / 2, baseY - bh, barW, bh),
                        Math.Min(4, th.Radius / 4), Math.Min(4, th.Radius / 4));
                var val = Ft(U.Kcal(v), 11, th.Text2, Themes.Number);
                dc.DrawText(val, new Point(cx - val.Width / 2, baseY - bh - val.Height - 2));
                var lbl = Ft(_bars[i].Label ?? "", 11, th.Text3, Themes.Body);
                // A label wider than its slot ends in an ellipsis rather than running into the next.
                lbl.MaxTextWidth = Math.Max(4, slot - 2); lbl.MaxLineCount = 1; lbl.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(lbl, new Point(cx - lbl.Width / 2, baseY + 4));
            }
        }
    }
}
