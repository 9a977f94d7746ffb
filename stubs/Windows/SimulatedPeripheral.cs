// Stand-in for the Bluetooth radio: a simulated LE peripheral that the stand-in's Windows API
// hears, connects to and exchanges GATT values with. Not part of Windows.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth.Simulation
{
    public class SimulatedPeripheral
    {
        static readonly object _radioLock = new object();
        static readonly List<SimulatedPeripheral> _inRange = new List<SimulatedPeripheral>();
        static readonly List<BluetoothLEAdvertisementWatcher> _watchers = new List<BluetoothLEAdvertisementWatcher>();

        readonly List<GattCharacteristic> _clientCharacteristics = new List<GattCharacteristic>();

        public SimulatedPeripheral(ulong address, short rssi)
        {
            Address = address;
            RSSI = rssi;
        }

        public ulong Address { get; }
        public short RSSI { get; }

        /// <summary>
        /// Advertisement data sections: AD type to bytes.
        /// </summary>
        public Dictionary<byte, byte[]> DataSections { get; } = new Dictionary<byte, byte[]>();

        /// <summary>
        /// GATT services, in order, each with its characteristics.
        /// </summary>
        public List<KeyValuePair<Guid, Guid[]>> Services { get; } = new List<KeyValuePair<Guid, Guid[]>>();

        /// <summary>
        /// What the peripheral does with bytes written to a characteristic (its UUID, the bytes).
        /// </summary>
        public Action<Guid, byte[]> Written { get; set; }

        /// <summary>
        /// What the peripheral does when a characteristic (its UUID) is read.
        /// </summary>
        public Action<Guid> Read { get; set; }

        public bool InRange
        {
            get { lock (_radioLock) { return _inRange.Contains(this); } }
        }

        public void AddService(Guid service, params Guid[] characteristics)
        {
            Services.Add(new KeyValuePair<Guid, Guid[]>(service, characteristics));
        }

        /// <summary>
        /// Brings the peripheral in range: every started watcher hears it.
        /// </summary>
        public void ComeInRange()
        {
            BluetoothLEAdvertisementWatcher[] watchers;
            lock (_radioLock)
            {
                _inRange.Add(this);
                watchers = _watchers.ToArray();
            }
            foreach (var watcher in watchers)
            {
                watcher.Hear(this);
            }
        }

        public void LeaveRange()
        {
            lock (_radioLock) { _inRange.Remove(this); }
        }

        /// <summary>
        /// Notifies the bytes on a characteristic to every connection that still reaches it.
        /// </summary>
        public void Notify(Guid characteristic, byte[] data)
        {
            GattCharacteristic[] targets;
            lock (_radioLock)
            {
                targets = _clientCharacteristics.Where(c => c.Uuid == characteristic).ToArray();
            }
            foreach (var target in targets)
            {
                target.Deliver(data);
            }
        }

        internal void Attach(GattCharacteristic characteristic)
        {
            lock (_radioLock) { _clientCharacteristics.Add(characteristic); }
        }

        internal static SimulatedPeripheral Find(ulong address)
        {
            lock (_radioLock) { return _inRange.FirstOrDefault(p => p.Address == address); }
        }

        internal static SimulatedPeripheral[] Listen(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (_radioLock)
            {
                if (!_watchers.Contains(watcher))
                    _watchers.Add(watcher);
                return _inRange.ToArray();
            }
        }

        internal static void Unlisten(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (_radioLock) { _watchers.Remove(watcher); }
        }
    }
}
