using System;
using System.Collections.Generic;

namespace FenvaRia.ApexWatch.Core
{
    public sealed class KcalEntry
    {
        public string Id { get; set; } = "";
        public DateTime StartLocal { get; set; }
        public double DurationSec { get; set; }
        public double Kcal { get; set; }
        public string Game { get; set; } = "";
        public string Profile { get; set; } = "";
    }

    public sealed class KcalHistory
    {
        public KcalHistory(string path, string sessionsFolder) { throw new NotImplementedException(); }
        public string SessionsFolder => throw new NotImplementedException();
        public event Action Changed;
        public void Load() { throw new NotImplementedException(); }
        public void Switch(string path, string sessionsFolder) { throw new NotImplementedException(); }
        public void AddOrUpdate(KcalEntry entry) { throw new NotImplementedException(); }
        public void Remove(string id) { throw new NotImplementedException(); }
        public static string IdFromPath(string path) { throw new NotImplementedException(); }
        public static KcalEntry FromSession(SessionData data, string path, double kcal, KcalProfile profile) { throw new NotImplementedException(); }
        public int ImportMissing(KcalProfile profile, string excludePath) { throw new NotImplementedException(); }
        public int Recalculate(KcalProfile profile, string excludePath) { throw new NotImplementedException(); }
        public double StoredToday() { throw new NotImplementedException(); }
        public List<KcalEntry> Snapshot() { throw new NotImplementedException(); }
    }
}
