using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FenvaRia.ApexWatch.Core;
using Xunit;

namespace ApexWatch.Tests
{
    public class KcalTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aw-kcal-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

        [Fact]
        public void Calculator_Keytel_ForMenAndWomen_RestingFloor_NoReading()
        {
            var man = new KcalProfile();              // M, 35 y, 75 kg, 175 cm
            var woman = new KcalProfile { Sex = "F", Age = 30, WeightKg = 60, HeightCm = 165 };
            Assert.Equal(14.7007, KcalCalculator.PerMinute(man, 150, true), 3);
            Assert.Equal(9.8757, KcalCalculator.PerMinute(woman, 150, true), 3);
            // Keytel is below zero at 50 bpm: the Mifflin-St Jeor resting rate holds.
            Assert.Equal(1673.75 / 1440, KcalCalculator.PerMinute(man, 50, true), 6);
            Assert.Equal(0, KcalCalculator.PerMinute(man, 0, true));
        }

        [Fact]
        public void Calculator_WheelEffort_OnlyInForegroundWithAWheel()
        {
            var rig = new KcalProfile { InputId = WheelBases.CustomId, CustomNm = 20, DynamicRig = true };
            Assert.Equal(14.7007 * 1.2 * 1.1, KcalCalculator.PerMinute(rig, 150, true), 3);
            Assert.Equal(14.7007, KcalCalculator.PerMinute(rig, 150, false), 3);
            Assert.Equal(14.7007, KcalCalculator.PerMinute(rig.WithInput(WheelBases.ControllerId), 150, true), 3);
        }

        private static string SaveSession(string folder, DateTime start)
        {
            var s = new SessionData { StartLocal = start, Game = "G", Track = "g.exe", Car = "controller", SessionType = "pc" };
            for (int i = 0; i < 60; i++) { s.T.Add(i * 0.5f); s.Hr.Add(150); s.Pit.Add(0); }
            s.ComputeStats();
            string path = Path.Combine(folder, SessionStore.MakeFileName(s));
            SessionStore.Save(s, path);
            return path;
        }

        [Fact]
        public void History_Import_Recalculate_Remove_StoredToday()
        {
            string folder = Path.Combine(_dir, "sessions"), file = Path.Combine(_dir, "kcal_history.json");
            string today = SaveSession(folder, DateTime.Today.AddHours(1));
            string yesterday = SaveSession(folder, DateTime.Today.AddDays(-1));
            var h = new KcalHistory(file, folder);
            h.Load();
            int changed = 0;
            h.Changed += () => changed++;
            var man = new KcalProfile();

            Assert.Equal(1, h.ImportMissing(man, yesterday));   // the one being recorded waits
            Assert.Equal(1, h.ImportMissing(man, null));
            Assert.Equal(0, h.ImportMissing(man, null));
            double kcal = 14.7007 * 29.5 / 60;                  // 59 steps of 0.5 s at 150 bpm
            Assert.All(h.Snapshot(), e => Assert.Equal(kcal, e.Kcal, 3));
            Assert.Equal(kcal, h.StoredToday(), 3);

            // The yesterday file is pruned: its entry keeps the old value.
            SessionStore.Delete(yesterday);
            var heavy = new KcalProfile { WeightKg = 100 };
            Assert.Equal(1, h.Recalculate(heavy, null));
            KcalEntry e1 = h.Snapshot().Single(e => e.Id == KcalHistory.IdFromPath(today));
            Assert.True(e1.Kcal > kcal + 0.1);
            Assert.Equal(heavy.Summary, e1.Profile);
            Assert.Equal(kcal, h.Snapshot().Single(e => e.Id != e1.Id).Kcal, 3);

            h.Remove(e1.Id);
            Assert.Equal(0, h.StoredToday());
            Assert.Equal(4, changed);
            var reread = new KcalHistory(file, folder);
            reread.Load();
            Assert.Equal(KcalHistory.IdFromPath(yesterday), reread.Snapshot().Single().Id);
        }

        private static KcalEntry E(int month, int day, double kcal, int year = 2024)
        {
            return new KcalEntry { Id = year + "-" + month + "-" + day, StartLocal = new DateTime(year, month, day, 18, 0, 0), Kcal = kcal };
        }

        [Fact]
        public void Stats_PeriodsWithLive_Records_Bars()
        {
            // Wednesday 15 May 2024, weeks from Monday; live = the running session.
            var now = new DateTime(2024, 5, 15, 21, 0, 0);
            var entries = new List<KcalEntry> { E(5, 15, 100), E(5, 13, 50), E(5, 12, 20), E(5, 2, 300), E(1, 10, 40), E(6, 1, 200, 2023) };
            KcalTotals t = KcalStats.Compute(entries, 10, now, DayOfWeek.Monday);
            Assert.Equal(new[] { 110.0, 160, 480, 520, 710 }, new[] { t.Today, t.Week, t.Month, t.Year, t.AllTime });
            Assert.Equal(6, t.Sessions);
            Assert.Equal(300, t.BestDay.Value);
            Assert.Equal(new DateTime(2024, 5, 2), t.BestDay.Start);
            Assert.Equal(new DateTime(2024, 4, 29), t.BestWeek.Start);
            Assert.Equal(480, t.BestMonth.Value);
            Assert.Equal(new DateTime(2024, 1, 1), t.BestYear.Start);

            var it = CultureInfo.GetCultureInfo("it-IT");
            var days = KcalStats.Bars(entries, 10, now, DayOfWeek.Monday, 0, it);
            Assert.Equal(7, days.Count);
            Assert.Equal("Mer", days[6].Label);
            Assert.Equal(new[] { 0.0, 0, 0, 20, 50, 0, 110 }, days.Select(b => b.Value));
            var weeks = KcalStats.Bars(entries, 10, now, DayOfWeek.Monday, 1, it);
            Assert.Equal(new[] { 300.0, 20, 160 }, weeks.Skip(5).Select(b => b.Value));
            Assert.Equal("13 mag", weeks[7].Label);
            var months = KcalStats.Bars(entries, 10, now, DayOfWeek.Monday, 2, it);
            Assert.Equal(12, months.Count);
            Assert.Equal(200, months[0].Value);
            Assert.Equal("Mag", months[11].Label);
            Assert.Equal(480, months[11].Value);
            var years = KcalStats.Bars(entries, 10, now, DayOfWeek.Monday, 3, it);
            Assert.Equal(new[] { "2020", "2021", "2022", "2023", "2024" }, years.Select(b => b.Label));
            Assert.Equal(new[] { 0.0, 0, 0, 200, 520 }, years.Select(b => b.Value));
        }
    }
}
