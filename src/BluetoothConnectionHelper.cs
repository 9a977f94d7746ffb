using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// 蓝牙连接辅助：按设备Id保持连接
    /// </summary>
    public static class BluetoothConnectionHelper
    {
        private static readonly Dictionary<string, BluetoothLEDevice> _connections = new Dictionary<string, BluetoothLEDevice>();
        private static readonly object _lock = new object();
        private static string _deviceId;

        /// <summary>
        /// The connection held to deviceId while it is still Connected, or null. deviceId becomes
        /// the device that the next ConnectDeviceAsync opens.
        /// </summary>
        public static async Task<DeviceConnectionStatus> ConnectDeviceGuidAsync(string deviceId)
        {
            BluetoothLEDevice device;
            lock (_lock)
            {
                _deviceId = deviceId;
                _connections.TryGetValue(deviceId, out device);
            }
            if (device == null || device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                return null;

            var result = await device.GetGattServicesAsync(BluetoothCacheMode.Cached);
            return new DeviceConnectionStatus
            {
                CommunicationStatus = GattCommunicationStatus.Success,
                DeviceHandle = device,
                CommunicationService = result.Services.FirstOrDefault()
            };
        }

        /// <summary>
        /// Opens the device that ConnectDeviceGuidAsync named, reads its GATT services and holds
        /// the connection; null when the device can't be had.
        /// </summary>
        public static async Task<DeviceConnectionResult> ConnectDeviceAsync(GattServicesQueryType queryType)
        {
            string deviceId;
            lock (_lock) { deviceId = _deviceId; }

            var device = await BluetoothLEDevice.FromIdAsync(deviceId);
            if (device == null) return null;

            var result = await device.GetGattServicesAsync(
                queryType == GattServicesQueryType.Cache ? BluetoothCacheMode.Cached : BluetoothCacheMode.Uncached);
            lock (_lock) { _connections[deviceId] = device; }
            return new DeviceConnectionResult
            {
                DeviceHandle = device,
                DeviceServices = result.Services
            };
        }
    }
}
