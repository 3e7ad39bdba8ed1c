using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace FenvaRia.ApexWatch.Connections
{
    /// <summary>A device found by <see cref="BleScanner"/>.</summary>
    public sealed class BleDeviceInfo
    {
        public ulong Address { get; set; }
        public string Name { get; set; } = "";
        public short Rssi { get; set; }
        /// <summary>The id in the Apex manufacturer data; 0 = none (a plain heart-rate device).</summary>
        public uint WatchId { get; set; }
        public bool IsApexWatch => WatchId != 0;
        /// <summary>The name, else the address, with the signal strength.</summary>
        public string DisplayName => Loc.F("ble_device_fmt",
            string.IsNullOrEmpty(Name) ? WvProtocol.FormatBleAddress(Address) : Name, Rssi);
    }

    /// <summary>Lists the heart-rate devices and Apex watches in range (WinRT; Windows only).</summary>
    public static class BleScanner
    {
        /// <summary>
        /// Listens to advertisements for <paramref name="duration"/> and returns the devices that
        /// advertise the heart-rate service or Apex data, one per address. Throws when the watcher
        /// stops by itself (no Bluetooth radio, radio off).
        /// </summary>
        public static async Task<List<BleDeviceInfo>> ScanAsync(TimeSpan duration)
        {
            var found = new Dictionary<ulong, BleDeviceInfo>();
            var matching = new HashSet<ulong>();
            BluetoothError error = BluetoothError.Success;
            // Active scanning asks for the scan response, which usually carries the name; it arrives
            // as a separate advertisement, so every advertisement is kept and the filter comes last.
            var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            watcher.Received += (w, e) =>
            {
                var ad = e.Advertisement;
                uint watchId = 0;
                foreach (var m in ad.ManufacturerData)
                {
                    uint id = WvProtocol.WatchIdFromManufacturerData(m.CompanyId, ToBytes(m.Data));
                    if (id != 0) watchId = id;
                }
                bool heartRate = ad.ServiceUuids.Contains(GattServiceUuids.HeartRate);
                lock (found)
                {
                    BleDeviceInfo d;
                    if (!found.TryGetValue(e.BluetoothAddress, out d))
                        found[e.BluetoothAddress] = d = new BleDeviceInfo { Address = e.BluetoothAddress };
                    if (!string.IsNullOrEmpty(ad.LocalName)) d.Name = ad.LocalName;
                    if (watchId != 0) d.WatchId = watchId;
                    d.Rssi = e.RawSignalStrengthInDBm;
                    if (heartRate || watchId != 0) matching.Add(e.BluetoothAddress);
                }
            };
            // Our own Stop reports Success; an error means the watcher gave up by itself.
            watcher.Stopped += (w, e) => { if (e.Error != BluetoothError.Success) error = e.Error; };
            watcher.Start();
            try { await Task.Delay(duration); }
            finally { watcher.Stop(); }
            if (error != BluetoothError.Success) throw new InvalidOperationException(error.ToString());
            lock (found) return found.Values.Where(d => matching.Contains(d.Address)).ToList();
        }

        /// <summary>The bytes of a WinRT buffer.</summary>
        internal static byte[] ToBytes(IBuffer buffer)
        {
            var bytes = new byte[buffer.Length];
            using (var reader = DataReader.FromBuffer(buffer)) reader.ReadBytes(bytes);
            return bytes;
        }
    }
}
