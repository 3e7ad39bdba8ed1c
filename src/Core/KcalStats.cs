using System;
using System.Collections.Generic;
using System.Globalization;

namespace FenvaRia.ApexWatch.Core
{
    public struct KcalRecord
    {
        public double Value;
        public DateTime Start;
    }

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

    public static class KcalStats
    {
        public static KcalTotals Compute(IList<KcalEntry> entries, double live, DateTime now, DayOfWeek firstDayOfWeek) { throw new NotImplementedException(); }
        public static List<KcalBar> Bars(IList<KcalEntry> entries, double live, DateTime now, DayOfWeek firstDayOfWeek, int period, CultureInfo culture) { throw new NotImplementedException(); }
        public static string Capitalize(string text, CultureInfo culture) { throw new NotImplementedException(); }
    }
}
