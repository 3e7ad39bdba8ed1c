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

    public sealed class VitalsSnapshot
    {
        public bool Connected { get; }
        public string DeviceKey { get; }
        public string DeviceName { get; }
        public string StatusText { get; }
        public int Battery { get; }
        public int SessionMin { get; }
        public int SessionMax { get; }
        public double SessionAvg { get; }
        public int ValidHeartRate(DateTime utcNow) { throw new NotImplementedException(); }
    }

    public sealed class VitalsState
    {
        public VitalsSnapshot Current { get { throw new NotImplementedException(); } }
        public void ResetDevice(string status) { throw new NotImplementedException(); }
        public void SetStatus(string text) { throw new NotImplementedException(); }
        public void ResetSession() { throw new NotImplementedException(); }
    }
}
