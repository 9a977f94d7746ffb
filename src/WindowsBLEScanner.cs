/*
 * Listens for Bluetooth LE advertisements from construction onward and keeps one record per device
 * address, holding its name, signal strength, colon-separated MAC text and the raw advertisement
 * sections keyed by type. This class only adds stations, so the list grows for the life of the
 * scanner. FindStionList later walks that list and keeps devices whose advertisement fits either a
 * 128-bit service UUID plus name pattern or a manufacturer-data layout, writing the decoded Pid,
 * Vid and AdvVersion back onto the examined stations. ScanStation is a single-value wrapper over
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using Selbera.Comm.Core.Data;

namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// Values are Bluetooth advertising data type codes, compared against each section's DataType
    /// byte.
    /// </summary>
    public enum BLEAdvertisementType : byte
    {
        CompleteLocalName = 0x09,
        CompleteServiceUUIDs128Bit = 0x07,
        ManufacturerSpecificData = 0xff,
    }

    public class WindowsBLEScanner
    {
        BluetoothLEAdvertisementWatcher _Watcher;
        List<BLEStation> _ScanedSlaveStations;

        public List<BLEStation> ScanedSlaveStations
        {
            get { return _ScanedSlaveStations; }
            set { _ScanedSlaveStations = value; }
        }

        /// <summary>
        /// The watcher starts at once; any exception from subscribing or starting is swallowed,
        /// leaving the station list empty.
        /// </summary>
        public WindowsBLEScanner()
        {
            _Watcher = new BluetoothLEAdvertisementWatcher();
            _ScanedSlaveStations = new List<BLEStation>();
            try
            {
                _Watcher.Received += _Watcher_Received;
                _Watcher.Start();
            }
            catch
            { }
        }

        private void _Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Only the first advertisement seen for an address is kept; later ones, even with new
            // data or signal strength, are ignored.
            var it = _ScanedSlaveStations.FirstOrDefault(s => s.Address == args.BluetoothAddress);
            if (it != null)
                return;

            var data = new Dictionary<byte, byte[]>();

            byte[] bytes;
            foreach (var section in args.Advertisement.DataSections)
            {
                CryptographicBuffer.CopyToByteArray(section.Data, out bytes);
                // When a type appears in more than one section, the first section's bytes are
                // kept.
                if (!data.Any(t => t.Key == section.DataType))
                    data.Add(section.DataType, bytes);
            }

            // The address is a 48-bit number and hex formatting drops leading zeros, so
            // 0xA1B2C3D4E5 gives "A1B2C3D4E5", is padded to "00A1B2C3D4E5", and the regex plus
            // Trim turn it into "00:A1:B2:C3:D4:E5".
            string mac = String.Format("{0:X}", args.BluetoothAddress);

            while (mac.Length < 12)
            {
                mac = "0" + mac;
            }

            var slave = new BLEStation
            {
                Name = args.Advertisement.LocalName,
                Address = args.BluetoothAddress,
                RSSI = args.RawSignalStrengthInDBm,
                Advertisement = data,
                Mac = Regex.Replace(mac, "(\\w{2})", "$1:").Trim(':')
            };
            _ScanedSlaveStations.Add(slave);
        }

        /// <summary>
        /// A station needs a complete local name and at least one of the service-UUID or
        /// manufacturer sections; when both are present, only the service-UUID rules apply.
        /// </summary>
        public List<BLEStation> FindStionList(List<string> deviceFeatures, List<string> deviceVid)
        {
            string vid, pid;
            List<BLEStation> temp = new List<BLEStation>();
            // The count is read once, so stations added by the Received handler during the loop
            // are left for a later call.
            var scanSize = _ScanedSlaveStations.Count;
            for (int i = 0; i < scanSize; i++)
            {
                //判断是否为我们自己的设备
                var hasCompleteLocalName = _ScanedSlaveStations[i].Advertisement.ContainsKey((byte)BLEAdvertisementType.CompleteLocalName);
                var hasCompleteService = _ScanedSlaveStations[i].Advertisement.ContainsKey((byte)BLEAdvertisementType.CompleteServiceUUIDs128Bit);
                var hasManufacturerData = _ScanedSlaveStations[i].Advertisement.ContainsKey((byte)BLEAdvertisementType.ManufacturerSpecificData);

                if (!hasCompleteLocalName)
                    continue;

                //不是我的产品也需要过滤掉，因为有些设备也有CompleteLocalName字符并且能被搜索到
                if (!hasCompleteService && !hasManufacturerData)
                    continue;

                if (hasCompleteService)
                {
                    var guidBin = (byte[])_ScanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.CompleteServiceUUIDs128Bit].Clone();
                    // The UUID bytes are reversed from their advertised order so the hex text
                    // reads in normal GUID order, 32 digits for each UUID of the list. The bytes
                    // are cloned first so the stored advertisement keeps its original order.
                    Array.Reverse(guidBin, 0, guidBin.Length);
                    var guidHex = BitConverter.ToString(guidBin, 0).Replace("-", string.Empty).ToLower();
                    // Each 32-digit block is parsed as one GUID; a partial trailing block is
                    // dropped by the integer division.
                    if (!Enumerable.Range(0, guidHex.Length / 32).Any(k => Guid.Parse(guidHex.Substring(k * 32, 32)) == BLEUuids.CUSTOM_SERVICE))
                    {
                        continue;
                    }

                    var advertis_data = _ScanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.CompleteLocalName];
                    string str_adv = Encoding.ASCII.GetString(advertis_data);
                    // The name must be exactly one letter, three digits and four hex digits, so
                    // "A1231F2E" gives NUMBER "123", which becomes Pid and must equal a non-empty
                    // entry of deviceFeatures.
                    string pattern = @"^(?<LETTER>\p{L})(?<NUMBER>\d{3})(?<MAC>(?i:[A-F0-9]{4}))$";
                    var mc = Regex.Match(str_adv, pattern);
                    if (mc.Success)
                    {
                        var letter = mc.Groups["LETTER"].Value.ToUpper();
                        var number = mc.Groups["NUMBER"].Value;

                        _ScanedSlaveStations[i].Pid = number;
                        //设置一个固定的Vid给原来的设备
                        _ScanedSlaveStations[i].Vid = "2E19";
                        if(deviceFeatures.Any(t => number.Equals(t) && !string.IsNullOrEmpty(t)))
                        {
                            _ScanedSlaveStations[i].AdvVersion = 1;
                            temp.Add(_ScanedSlaveStations[i]);
                        }
                    }
                }
                else
                {
                    var data = _ScanedSlaveStations[i].Advertisement[(byte)BLEAdvertisementType.ManufacturerSpecificData];
                    // A 13-byte block is Vid(2), ASCII Pid(4), MAC(6) and gives version 3; any
                    // other length of at least 11 is Vid(2), Pid(2), one software byte, MAC(6) and
                    // gives version 2. AdvVersion is written before the Vid check, so rejected
                    // stations keep it too.
                    if(data == null || data.Length < 11)
                        continue;

                    byte[] vidbyte = new byte[2];
                    byte[] pidbyte = new byte[2] { 0, 0 };
                    byte[] software = new byte[1] { 0 };
                    byte[] mac = new byte[6];
                    string mac_str = null;
                    Array.Copy(data, 0, vidbyte, 0, 2);

                    if (data.Length == 13)
                    {
                        pidbyte = new byte[4];
                        Array.Copy(data, 2, pidbyte, 0, 4);
                        Array.Copy(data, 6, mac, 0, 6);
                        _ScanedSlaveStations[i].AdvVersion = 3;
                    }
                    else
                    {
                        Array.Copy(data, 2, pidbyte, 0, 2);
                        Array.Copy(data, 4, software, 0, 1);
                        Array.Copy(data, 5, mac, 0, 6);
                        _ScanedSlaveStations[i].AdvVersion = 2;
                    }
                    // BitConverter reads in machine byte order; on little-endian Windows the bytes
                    // 0x19 0x2E give 0x2E19, text "2E19", which must equal an entry of deviceVid
                    // exactly, including upper case.
                    vid = BitConverter.ToUInt16(vidbyte, 0).ToString("X4");

                    if (deviceVid.All(t => vid != t))
                    {
                        continue;
                    }
                    if (data.Length == 13)
                    {
                        pid = Encoding.ASCII.GetString(pidbyte);
                        mac_str = BitConverter.ToString(mac, 0).Replace("-", ":");
                    }
                    else
                    {
                        pid = BitConverter.ToUInt16(pidbyte, 0).ToString("X4");
                    }

                    _ScanedSlaveStations[i].Pid = pid;
                    _ScanedSlaveStations[i].Vid = vid;
                    // An empty entry in deviceFeatures accepts any pid here, unlike the
                    // service-UUID branch, where empty entries never match.
                    if (deviceFeatures == null || deviceFeatures.Count < 1 || deviceFeatures.Any(t => t == pid || string.IsNullOrEmpty(t)))
                    {
                        temp.Add(_ScanedSlaveStations[i]);
                    }
                }
            }
            return temp;
        }

        public List<BLEStation> ScanStation(string deviceFeatures, string deviceVid)
        {
            // Each argument becomes a one-item list, so passing null or "" for deviceFeatures
            // accepts every manufacturer-data station with a matching Vid but no service-UUID
            // station.
            return FindStionList(new List<string> { deviceFeatures }, new List<string> { deviceVid });
        }
    }
}
