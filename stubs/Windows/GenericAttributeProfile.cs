// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth.GenericAttributeProfile):
// GATT services and characteristics that reach a simulated peripheral. Not the Windows code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify,
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
        {
            Characteristics = characteristics;
        }

        /// <summary>
        /// Always reports Success here, unlike Windows, which returns Unreachable and similar
        /// statuses when the device can't be reached.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value)
        {
            CharacteristicValue = value;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        readonly IReadOnlyList<GattCharacteristic> _characteristics;
        bool _disposed;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid, IEnumerable<Guid> characteristics)
        {
            Device = device;
            Uuid = uuid;
            _characteristics = characteristics.Select(c => new GattCharacteristic(this, c)).ToList();
        }

        public Guid Uuid { get; }

        internal BluetoothLEDevice Device { get; }

        /// <summary>
        /// Reaches the peripheral while neither this service nor its device object is disposed and
        /// the peripheral is in range.
        /// </summary>
        internal bool Reachable => !_disposed && Device.ConnectionStatus == BluetoothConnectionStatus.Connected;

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return GetCharacteristicsAsync(BluetoothCacheMode.Cached);
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            // The cache mode is ignored, and the same characteristic list comes back; on Windows,
            // Uncached queries the device.
            return Task.FromResult(new GattCharacteristicsResult(_characteristics));
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return Task.FromResult(new GattCharacteristicsResult(GetCharacteristics(characteristicUuid)));
        }

        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
        {
            return _characteristics.Where(c => c.Uuid == characteristicUuid).ToList();
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public sealed class GattCharacteristic
    {
        readonly GattDeviceService _service;

        internal GattCharacteristic(GattDeviceService service, Guid uuid)
        {
            _service = service;
            Uuid = uuid;
            service.Device.Peripheral.Attach(this);
        }

        public Guid Uuid { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Hands the bytes to the peripheral; Unreachable when it can't be reached.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (!_service.Reachable)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            byte[] data;
            CryptographicBuffer.CopyToByteArray(value, out data);
            _service.Device.Peripheral.Written?.Invoke(Uuid, data);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>
        /// The result carries no bytes, unlike Windows, whose GattReadResult holds the read value.
        /// </summary>
        public Task<GattReadResult> ReadValueAsync()
        {
            if (!_service.Reachable)
                return Task.FromResult(new GattReadResult(GattCommunicationStatus.Unreachable));
            _service.Device.Peripheral.Read?.Invoke(Uuid);
            return Task.FromResult(new GattReadResult(GattCommunicationStatus.Success));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Only checks reachability and doesn't enable anything; notifications reach
            // ValueChanged whether or not this was called, unlike on Windows, where notifications
            // arrive only after the descriptor is written.
            return Task.FromResult(_service.Reachable ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable);
        }

        internal void Deliver(byte[] data)
        {
            if (_service.Reachable)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(CryptographicBuffer.CreateFromByteArray(data)));
        }
    }
}
