using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenvaRia.ApexWatch.Connections
{
    public sealed class BleDeviceInfo
    {
        public ulong Address { get; set; }
        public string Name { get; set; } = "";
        public short Rssi { get; set; }
        public uint WatchId { get; set; }
        public bool IsApexWatch => WatchId != 0;
        public string DisplayName => throw new NotImplementedException();
    }

    public static class BleScanner
    {
        public static Task<List<BleDeviceInfo>> ScanAsync(TimeSpan duration) { throw new NotImplementedException(); }
    }
}
