using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// One recorded session as stored on disk (JSON). The sample lists run in parallel: index i of
    /// every list belongs to the sample taken <see cref="T"/>[i] seconds after the start.
    /// </summary>
    public sealed class SessionData
    {
        /// <summary>Local wall-clock start, written without an offset.</summary>
        public DateTime StartLocal { get; set; }
        public string Game { get; set; } = "";
        /// <summary>The game's key.</summary>
        public string Track { get; set; } = "";
        /// <summary>The input id (controller, mouse&amp;keyboard or a wheel base).</summary>
        public string Car { get; set; } = "";
        /// <summary>"pc" for sessions recorded on this PC.</summary>
        public string SessionType { get; set; } = "";
        public int SampleIntervalMs { get; set; }
        /// <summary>Summary of the calorie profile the session was recorded with.</summary>
        public string KcalProfile { get; set; } = "";
        public double Kcal { get; set; }

        public List<float> T { get; set; } = new List<float>();
        /// <summary>Heart rate; 0 where there was no reading.</summary>
        public List<int> Hr { get; set; } = new List<int>();
        public List<int> Lap { get; set; } = new List<int>();
        public List<float> Pos { get; set; } = new List<float>();
        public List<float> X { get; set; } = new List<float>();
        public List<float> Y { get; set; } = new List<float>();
        public List<float> Z { get; set; } = new List<float>();
        public List<float> Speed { get; set; } = new List<float>();
        /// <summary>1 while the game was in the background.</summary>
        public List<int> Pit { get; set; } = new List<int>();
        public List<float> Yaw { get; set; } = new List<float>();

        // Stats are saved with the file, so a listing can read them without the samples.
        public double DurationSec { get; set; }
        public int MinHr { get; set; }
        public double AvgHr { get; set; }
        public int MaxHr { get; set; }

        [JsonIgnore] public int Count => T.Count;

        /// <summary>Fills the duration (last timestamp) and min/avg/max over the valid heart rates.</summary>
        public void ComputeStats()
        {
            DurationSec = T.Count > 0 ? T[T.Count - 1] : 0;
            int min = 0, max = 0, n = 0;
            long sum = 0;
            foreach (int hr in Hr)
            {
                // 0 marks a missing reading and never counts.
                if (hr <= 0) continue;
                if (min == 0 || hr < min) min = hr;
                if (hr > max) max = hr;
                sum += hr;
                n++;
            }
            MinHr = min;
            MaxHr = max;
            // Whole bpm: the session window shows the value as it is.
            AvgHr = n > 0 ? Math.Round((double)sum / n) : 0;
        }

        public int ValidHeartRateCount()
        {
            int n = 0;
            foreach (int hr in Hr)
                if (hr > 0) n++;
            return n;
        }

        /// <summary>A copy that shares no list with this one.</summary>
        public SessionData DeepCopy()
        {
            SessionData c = (SessionData)MemberwiseClone();
            c.T = new List<float>(T);
            c.Hr = new List<int>(Hr);
            c.Lap = new List<int>(Lap);
            c.Pos = new List<float>(Pos);
            c.X = new List<float>(X);
            c.Y = new List<float>(Y);
            c.Z = new List<float>(Z);
            c.Speed = new List<float>(Speed);
            c.Pit = new List<int>(Pit);
            c.Yaw = new List<float>(Yaw);
            return c;
        }
    }
}
