/*
 * Carries what ConnectDeviceAsync returns: the opened device and the GATT services read from it,
 * cached or live.
 */
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// 新建连接及其GATT服务
    /// </summary>
    public class DeviceConnectionResult
    {
        public BluetoothLEDevice DeviceHandle { get; set; }

        public IReadOnlyList<GattDeviceService> DeviceServices { get; set; }
    }
}
