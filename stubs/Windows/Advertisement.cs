// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth.Advertisement): a watcher
// that hears the simulated peripherals in range. Not the Windows code.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created,
        Started,
        Stopped,
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        public byte DataType { get; internal set; }
        public IBuffer Data { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        const byte CompleteLocalName = 0x09;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        /// <summary>
        /// Hears every peripheral in range now, then each one that comes in range until Stop.
        /// </summary>
        public void Start()
        {
            // Received is raised on the calling thread, inside Start, for each peripheral already
            // in range, unlike Windows, where it is raised later from the watcher.
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            foreach (var peripheral in SimulatedPeripheral.Listen(this))
            {
                Hear(peripheral);
            }
        }

        public void Stop()
        {
            // Status turns Stopped at once, unlike Windows, which passes through Stopping first.
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            SimulatedPeripheral.Unlisten(this);
        }

        internal void Hear(SimulatedPeripheral peripheral)
        {
            byte[] name;
            peripheral.DataSections.TryGetValue(CompleteLocalName, out name);
            var advertisement = new BluetoothLEAdvertisement
            {
                LocalName = name == null ? string.Empty : Encoding.UTF8.GetString(name),
                DataSections = peripheral.DataSections
                    .Select(s => new BluetoothLEAdvertisementDataSection { DataType = s.Key, Data = CryptographicBuffer.CreateFromByteArray(s.Value) })
                    .ToList(),
            };
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
            {
                BluetoothAddress = peripheral.Address,
                RawSignalStrengthInDBm = peripheral.RSSI,
                Advertisement = advertisement,
            });
        }
    }
}
