using System;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>How the watch reaches the PC.</summary>
    public enum VitalsConnectionMode { Wifi, Bluetooth }

    /// <summary>A running data source (Wi-Fi server or Bluetooth client).</summary>
    public interface IVitalsSource : IDisposable
    {
        void Start();
    }

    /// <summary>An immutable copy of the vitals at one moment; safe to read on any thread.</summary>
    public sealed class VitalsSnapshot
    {
        /// <summary>A reading older than this no longer counts as the current heart rate.</summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(5);

        // The last bpm received (0 = none) and when it arrived, whatever its age.
        private readonly int _heartRate;
        private readonly DateTime _heartRateUtc;

        internal VitalsSnapshot(bool connected, string deviceKey, string deviceName, string statusText,
            int battery, int heartRate, DateTime heartRateUtc, int sessionMin, int sessionMax, double sessionAvg)
        {
            Connected = connected;
            DeviceKey = deviceKey;
            DeviceName = deviceName;
            StatusText = statusText;
            Battery = battery;
            _heartRate = heartRate;
            _heartRateUtc = heartRateUtc;
            SessionMin = sessionMin;
            SessionMax = sessionMax;
            SessionAvg = sessionAvg;
        }

        public bool Connected { get; }
        public string DeviceKey { get; }
        public string DeviceName { get; }
        public string StatusText { get; }
        /// <summary>Battery level 0-100; -1 while the watch has reported none.</summary>
        public int Battery { get; }
        /// <summary>Lowest bpm since the last session reset; 0 = none.</summary>
        public int SessionMin { get; }
        /// <summary>Highest bpm since the last session reset; 0 = none.</summary>
        public int SessionMax { get; }
        /// <summary>Mean of the samples since the last session reset; 0 = none.</summary>
        public double SessionAvg { get; }

        /// <summary>The last bpm while connected and no older than 5 s, else 0.</summary>
        public int ValidHeartRate(DateTime utcNow)
        {
            return Connected && _heartRate > 0 && utcNow - _heartRateUtc <= MaxAge ? _heartRate : 0;
        }
    }

    /// <summary>
    /// The live vitals, written by the data source's threads and read by the UI. Every change
    /// publishes a new <see cref="VitalsSnapshot"/>, so a reader never sees half of an update.
    /// </summary>
    public sealed class VitalsState
    {
        private readonly object _sync = new object();
        private bool _connected;
        private string _key = "";
        private string _name = "";
        private string _status = "";
        private int _battery = -1;
        private int _heartRate;
        private DateTime _heartRateUtc;
        // Session figures: a plain mean of the samples since ResetSession.
        private int _min, _max, _count;
        private long _sum;
        private VitalsSnapshot _current;

        public VitalsState()
        {
            Publish();
        }

        public VitalsSnapshot Current { get { lock (_sync) return _current; } }

        /// <summary>Not connected; device, heart rate and battery cleared; the status text set.
        /// The session figures stay, so a short drop does not lose them.</summary>
        public void ResetDevice(string status)
        {
            lock (_sync)
            {
                _connected = false;
                _key = "";
                _name = "";
                _battery = -1;
                _heartRate = 0;
                _status = status ?? "";
                Publish();
            }
        }

        public void SetStatus(string text)
        {
            lock (_sync)
            {
                _status = text ?? "";
                Publish();
            }
        }

        public void ResetSession()
        {
            lock (_sync)
            {
                _min = _max = _count = 0;
                _sum = 0;
                Publish();
            }
        }

        /// <summary>A watch has identified itself; its earlier heart rate and battery no longer apply.</summary>
        public void SetConnected(string key, string name, string status)
        {
            lock (_sync)
            {
                _connected = true;
                _key = key ?? "";
                _name = name ?? "";
                _battery = -1;
                _heartRate = 0;
                _status = status ?? "";
                Publish();
            }
        }

        /// <summary>A reading from the watch, stamped now. 0 (no skin contact) clears the current
        /// heart rate but does not enter the session figures.</summary>
        public void AddHeartRate(int bpm)
        {
            lock (_sync)
            {
                _heartRate = Math.Max(0, bpm);
                _heartRateUtc = DateTime.UtcNow;
                if (bpm > 0)
                {
                    _min = _count == 0 ? bpm : Math.Min(_min, bpm);
                    _max = Math.Max(_max, bpm);
                    _sum += bpm;
                    _count++;
                }
                Publish();
            }
        }

        public void SetBattery(int level)
        {
            lock (_sync)
            {
                _battery = Math.Max(0, Math.Min(100, level));
                Publish();
            }
        }

        // Called under _sync.
        private void Publish()
        {
            _current = new VitalsSnapshot(_connected, _key, _name, _status, _battery, _heartRate, _heartRateUtc,
                _min, _max, _count > 0 ? (double)_sum / _count : 0);
        }
    }
}
