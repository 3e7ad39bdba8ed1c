using System;
using System.Collections.Generic;

namespace FenvaRia.ApexWatch.Core
{
    public sealed class SessionData
    {
        public DateTime StartLocal { get; set; }
        public string Game { get; set; } = "";
        public string Track { get; set; } = "";
        public string Car { get; set; } = "";
        public string SessionType { get; set; } = "";
        public int SampleIntervalMs { get; set; }
        public string KcalProfile { get; set; } = "";
        public double Kcal { get; set; }
        public List<float> T { get; set; } = new List<float>();
        public List<int> Hr { get; set; } = new List<int>();
        public List<int> Lap { get; set; } = new List<int>();
        public List<float> Pos { get; set; } = new List<float>();
        public List<float> X { get; set; } = new List<float>();
        public List<float> Y { get; set; } = new List<float>();
        public List<float> Z { get; set; } = new List<float>();
        public List<float> Speed { get; set; } = new List<float>();
        public List<int> Pit { get; set; } = new List<int>();
        public List<float> Yaw { get; set; } = new List<float>();
        public double DurationSec { get; set; }
        public int MinHr { get; set; }
        public double AvgHr { get; set; }
        public int MaxHr { get; set; }

        public int Count => T.Count;
        public void ComputeStats() { throw new NotImplementedException(); }
        public int ValidHeartRateCount() { throw new NotImplementedException(); }
        public SessionData DeepCopy() { throw new NotImplementedException(); }
    }
}
