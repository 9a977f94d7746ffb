/*
 * Carries a held connection found by ConnectDeviceGuidAsync, which sets Success and puts the
 * device's first cached service in CommunicationService.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// 已保持的连接
    /// </summary>
    public class DeviceConnectionStatus
    {
        public GattCommunicationStatus CommunicationStatus { get; set; }

        public BluetoothLEDevice DeviceHandle { get; set; }

        public GattDeviceService CommunicationService { get; set; }
    }
}
