// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth): a connection to a
// simulated peripheral. Not the Windows code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Simulation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        readonly IReadOnlyList<GattDeviceService> _services;
        bool _disposed;

        BluetoothLEDevice(SimulatedPeripheral peripheral)
        {
            Peripheral = peripheral;
            // Each device object has its own service and characteristic objects, as on Windows.
            _services = peripheral.Services
                .Select(s => new GattDeviceService(this, s.Key, s.Value))
                .ToList();
        }

        internal SimulatedPeripheral Peripheral { get; }

        public BluetoothConnectionStatus ConnectionStatus =>
            !_disposed && Peripheral.InRange ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

        /// <summary>
        /// Null when no peripheral with this address is in range.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var peripheral = SimulatedPeripheral.Find(bluetoothAddress);
            return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(peripheral));
        }

        /// <summary>
        /// Opens the device whose id ends with its address, such as "...-00:1a:2b:3c:4d:5e".
        /// </summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var mac = deviceId.Substring(deviceId.LastIndexOf('-') + 1).Replace(":", string.Empty);
            return FromBluetoothAddressAsync(Convert.ToUInt64(mac, 16));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync()
        {
            return GetGattServicesAsync(BluetoothCacheMode.Cached);
        }

        /// <summary>
        /// A simulated peripheral's services never change, so the cache and the device agree.
        /// </summary>
        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattDeviceServicesResult(_services));
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return Task.FromResult(new GattDeviceServicesResult(_services.Where(s => s.Uuid == serviceUuid).ToList()));
        }

        public GattDeviceService GetGattService(Guid serviceUuid)
        {
            return _services.FirstOrDefault(s => s.Uuid == serviceUuid);
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
