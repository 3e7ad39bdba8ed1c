using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace FenvaRia.ApexWatch.Connections
{
    /// <summary>
    /// The Bluetooth LE link (WinRT; Windows only): connects to the chosen watch by address,
    /// follows its heart-rate measurement and battery level, and reconnects after a drop.
    /// </summary>
    public sealed class BleClient : IVitalsSource
    {
        // Wait between two connection attempts.
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

        private readonly VitalsState _state;
        private readonly ulong _address;
        private readonly string _key;
        private readonly string _label;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>Guards the open device and services, released by the loop and by Dispose.</summary>
        private readonly object _sync = new object();
        private readonly List<IDisposable> _open = new List<IDisposable>();
        private Task _loop;

        public BleClient(VitalsState state, uint watchId, ulong address, string name)
        {
            _state = state;
            _address = address;
            // The key is the watch id as eight hex digits, the same id the watch sends over Wi-Fi,
            // so a watch links to one profile over either link; other devices go by address.
            _key = watchId != 0 ? watchId.ToString("X8") : WvProtocol.FormatBleAddress(address);
            _label = string.IsNullOrEmpty(name) ? WvProtocol.FormatBleAddress(address) : name;
        }

        public void Start()
        {
            if (_address == 0)
            {
                _state.ResetDevice(Loc.T("st_ble_no_device"));
                return;
            }
            _loop = Task.Run(() => RunAsync(_cts.Token));
        }

        public void Dispose()
        {
            _cts.Cancel();
            // The WinRT calls are awaited with the token, so the loop ends quickly; the wait is
            // bounded because Dispose runs on the UI thread.
            try { if (_loop != null) _loop.Wait(TimeSpan.FromSeconds(3)); }
            catch (AggregateException) { }
            Release();
            _state.ResetDevice(Loc.T("st_disconnected"));
        }

        private async Task RunAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try { await ConnectOnceAsync(token); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    PluginLog.Error("Bluetooth connection", ex);
                    _state.ResetDevice(Loc.F("st_start_error_fmt", ex.Message) + " " + Loc.T("st_ble_requirement"));
                }
                finally { Release(); }
                try { await Task.Delay(RetryDelay, token); }
                catch (OperationCanceledException) { return; }
            }
        }

        /// <summary>One connection: returns when the device is not found or gives no heart rate
        /// (out of range, no such service), or after it has been connected and dropped.</summary>
        private async Task ConnectOnceAsync(CancellationToken token)
        {
            _state.SetStatus(Loc.F("st_ble_connecting_fmt", _label));
            BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(_address).AsTask(token);
            if (device == null)
            {
                _state.ResetDevice(Loc.F("st_ble_not_found_fmt", _label));
                return;
            }
            Keep(device);
            var dropped = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            device.ConnectionStatusChanged += (d, o) =>
            {
                if (d.ConnectionStatus == BluetoothConnectionStatus.Disconnected) dropped.TrySetResult(true);
            };

            GattCharacteristic hr = await FindAsync(device, GattServiceUuids.HeartRate,
                GattCharacteristicUuids.HeartRateMeasurement, token);
            if (hr == null)
            {
                _state.ResetDevice(Loc.F("st_ble_no_hr_fmt", _label));
                return;
            }
            hr.ValueChanged += (c, e) =>
            {
                int bpm;
                if (WvProtocol.TryParseHeartRate(BleScanner.ToBytes(e.CharacteristicValue), out bpm))
                    _state.AddHeartRate(bpm);
            };
            if (await hr.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token) != GattCommunicationStatus.Success)
            {
                _state.ResetDevice(Loc.F("st_ble_no_hr_fmt", _label));
                return;
            }
            // Connected before the battery, which SetConnected clears.
            _state.SetConnected(_key, _label, Loc.F("st_ble_connected_fmt", _label));
            PluginLog.Info("Bluetooth: connected to " + _label + " (" + _key + ")");

            // The battery service is optional: without it the battery simply stays unreported.
            GattCharacteristic battery = await FindAsync(device, GattServiceUuids.Battery,
                GattCharacteristicUuids.BatteryLevel, token);
            if (battery != null)
            {
                GattReadResult read = await battery.ReadValueAsync(BluetoothCacheMode.Uncached).AsTask(token);
                if (read.Status == GattCommunicationStatus.Success) ReportBattery(BleScanner.ToBytes(read.Value));
                if (battery.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    battery.ValueChanged += (c, e) => ReportBattery(BleScanner.ToBytes(e.CharacteristicValue));
                    await battery.WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token);
                }
            }

            // The event may have fired before the handler saw a connected device.
            if (device.ConnectionStatus == BluetoothConnectionStatus.Disconnected) dropped.TrySetResult(true);
            using (token.Register(() => dropped.TrySetCanceled()))
                await dropped.Task;
            // Held until the drop: collected characteristics stop raising ValueChanged.
            GC.KeepAlive(hr);
            GC.KeepAlive(battery);
            PluginLog.Info("Bluetooth: lost " + _label);
            _state.ResetDevice(Loc.F("st_ble_lost_fmt", _label));
        }

        /// <summary>The first characteristic <paramref name="characteristic"/> of the service
        /// <paramref name="service"/>, or null when the device has none.</summary>
        private async Task<GattCharacteristic> FindAsync(BluetoothLEDevice device, Guid service, Guid characteristic,
            CancellationToken token)
        {
            GattDeviceServicesResult services = await device.GetGattServicesForUuidAsync(service, BluetoothCacheMode.Uncached).AsTask(token);
            if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0) return null;
            foreach (var s in services.Services) Keep(s);
            GattCharacteristicsResult found = await services.Services[0]
                .GetCharacteristicsForUuidAsync(characteristic, BluetoothCacheMode.Uncached).AsTask(token);
            return found.Status == GattCommunicationStatus.Success && found.Characteristics.Count > 0
                ? found.Characteristics[0] : null;
        }

        private void ReportBattery(byte[] value)
        {
            if (value.Length > 0) _state.SetBattery(value[0]);
        }

        private void Keep(IDisposable item)
        {
            lock (_sync) _open.Add(item);
        }

        /// <summary>Disposing the services and the device is what closes the link in Windows.</summary>
        private void Release()
        {
            lock (_sync)
            {
                for (int i = _open.Count - 1; i >= 0; i--)
                {
                    try { _open[i].Dispose(); }
                    catch (Exception ex) { PluginLog.Warn("Bluetooth release: " + ex.Message); }
                }
                _open.Clear();
            }
        }
    }
}
