using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>The best total of a kind of period, and when that period started.</summary>
    public struct KcalRecord
    {
        public double Value;
        public DateTime Start;
    }

    /// <summary>One bar of the calorie chart.</summary>
    public sealed class KcalBar
    {
        public string Label { get; set; } = "";
        public double Value { get; set; }
    }

    public sealed class KcalTotals
    {
        public double Today, Week, Month, Year, AllTime;
        public int Sessions;
        public KcalRecord BestDay, BestWeek, BestMonth, BestYear;
    }

    /// <summary>
    /// Period totals, records and chart bars of the calorie history. Periods are counted by the
    /// session's start date: 0 day, 1 week, 2 month, 3 year.
    /// </summary>
    public static class KcalStats
    {
        /// <summary>How many of the latest periods the chart shows, for each period kind.</summary>
        private static readonly int[] BarCounts = { 7, 8, 12, 5 };

        /// <summary>
        /// Today, this week, month and year with the running session's <paramref name="live"/>
        /// kcal; all-time total and session count of the stored entries only, so the two match;
        /// the best period of each kind (the running session counts in its own periods).
        /// </summary>
        public static KcalTotals Compute(IList<KcalEntry> entries, double live, DateTime now, DayOfWeek firstDayOfWeek)
        {
            KcalTotals t = new KcalTotals();
            KcalRecord[] best = new KcalRecord[4];
            double[] current = new double[4];
            for (int p = 0; p < 4; p++)
            {
                Dictionary<DateTime, double> sums = Sums(entries, live, now, firstDayOfWeek, p);
                double v;
                current[p] = sums.TryGetValue(PeriodStart(now, p, firstDayOfWeek), out v) ? v : 0;
                // The highest total wins; on a tie, the earlier period.
                foreach (KeyValuePair<DateTime, double> s in sums.OrderBy(s => s.Key))
                    if (s.Value > best[p].Value) best[p] = new KcalRecord { Value = s.Value, Start = s.Key };
            }
            t.Today = current[0]; t.Week = current[1]; t.Month = current[2]; t.Year = current[3];
            t.BestDay = best[0]; t.BestWeek = best[1]; t.BestMonth = best[2]; t.BestYear = best[3];
            foreach (KcalEntry e in entries)
            {
                t.AllTime += e.Kcal;
                t.Sessions++;
            }
            return t;
        }

        /// <summary>
        /// The latest periods of one kind, oldest first, with the running session in the current
        /// one. Labels: weekday, week start, month (capitalized in the culture) or year.
        /// </summary>
        public static List<KcalBar> Bars(IList<KcalEntry> entries, double live, DateTime now, DayOfWeek firstDayOfWeek, int period, CultureInfo culture)
        {
            period = Math.Max(0, Math.Min(3, period));
            Dictionary<DateTime, double> sums = Sums(entries, live, now, firstDayOfWeek, period);
            DateTime last = PeriodStart(now, period, firstDayOfWeek);
            List<KcalBar> bars = new List<KcalBar>();
            for (int i = BarCounts[period] - 1; i >= 0; i--)
            {
                DateTime start = Step(last, period, -i);
                double v;
                string label =
                    period == 0 ? Capitalize(start.ToString("ddd", culture), culture) :
                    period == 1 ? start.ToString("d MMM", culture) :
                    period == 2 ? Capitalize(start.ToString("MMM", culture), culture) :
                    start.Year.ToString(CultureInfo.InvariantCulture);
                bars.Add(new KcalBar { Label = label, Value = sums.TryGetValue(start, out v) ? v : 0 });
            }
            return bars;
        }

        /// <summary>Upper-cases the first letter, for month and day names that a culture writes lower-case.</summary>
        public static string Capitalize(string text, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return char.ToUpper(text[0], culture) + text.Substring(1);
        }

        /// <summary>Totals per period start, the live kcal added to the current period.</summary>
        private static Dictionary<DateTime, double> Sums(IList<KcalEntry> entries, double live, DateTime now, DayOfWeek firstDayOfWeek, int period)
        {
            Dictionary<DateTime, double> sums = new Dictionary<DateTime, double>();
            foreach (KcalEntry e in entries)
                Add(sums, PeriodStart(e.StartLocal, period, firstDayOfWeek), e.Kcal);
            if (live > 0) Add(sums, PeriodStart(now, period, firstDayOfWeek), live);
            return sums;
        }

        private static void Add(Dictionary<DateTime, double> sums, DateTime key, double kcal)
        {
            double v;
            sums.TryGetValue(key, out v);
            sums[key] = v + kcal;
        }

        private static DateTime PeriodStart(DateTime time, int period, DayOfWeek firstDayOfWeek)
        {
            DateTime d = time.Date;
            switch (period)
            {
                case 0: return d;
                // For example with Monday first, a Sunday goes back 6 days.
                case 1: return d.AddDays(-(((int)d.DayOfWeek - (int)firstDayOfWeek + 7) % 7));
                case 2: return new DateTime(d.Year, d.Month, 1);
                default: return new DateTime(d.Year, 1, 1);
            }
        }

        private static DateTime Step(DateTime start, int period, int n)
        {
            switch (period)
            {
                case 0: return start.AddDays(n);
                case 1: return start.AddDays(7 * n);
                case 2: return start.AddMonths(n);
                default: return start.AddYears(n);
            }
        }
    }
}
