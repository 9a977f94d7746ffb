/*
 * Extends CommSettings with the peer's Bluetooth address and builds the Windows device id from it.
 * The constructors chain: the three-argument one passes the same UUID as both notify and write
 * characteristic, and the five-argument one adds AdvVersion after the four-argument one sets the
 * rest.
 */
using System.Text.RegularExpressions;
using Selbera.Comm.Core;

namespace Selbera.IO.BLECommon
{
    /// <summary>
    /// BLE通讯设置
    /// </summary>
    public class BLECommSettings : CommSettings
    {
        /// <summary>
        /// One characteristic notifies and is written.
        /// </summary>
        public BLECommSettings(ulong address, string serviceUuid, string characteristicUuid)
            : this(address, serviceUuid, characteristicUuid, characteristicUuid)
        {
        }

        public BLECommSettings(ulong address, string serviceUuid, string notifyCharacteristicUuid, string writeCharacteristicUuid)
        {
            Address = address;
            ServiceUuid = serviceUuid;
            CharacteristicUuid = notifyCharacteristicUuid;
            WriteCharacteristicUuid = writeCharacteristicUuid;
        }

        public BLECommSettings(ulong address, string serviceUuid, string notifyCharacteristicUuid, string writeCharacteristicUuid, int advVersion)
            : this(address, serviceUuid, notifyCharacteristicUuid, writeCharacteristicUuid)
        {
            AdvVersion = advVersion;
        }

        public ulong Address { get; set; }

        /// <summary>
        /// Stays 0 unless the five-argument constructor is used.
        /// </summary>
        public int AdvVersion { get; set; }

        /// <summary>
        /// Names the device by its address, such as "BluetoothLE#BluetoothLE-00:1a:2b:3c:4d:5e".
        /// </summary>
        public string DeviceId
        {
            // Address 0x001A2B3C4D5E formats as "001a2b3c4d5e". The regex adds a colon after each
            // pair, giving "00:1a:2b:3c:4d:5e:", and Trim drops the trailing colon.
            get { return "BluetoothLE#BluetoothLE-" + Regex.Replace(Address.ToString("x12"), "(\\w{2})", "$1:").Trim(':'); }
        }
    }
}
