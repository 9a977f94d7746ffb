/*
 * Wraps the Windows Bluetooth LE APIs behind IHostBLEDevice. An advertisement watcher fills a list
 * of BLEStation records, and a caller connects to one of them by its numeric address to get a
 * Win10BLECommClient. On that client the caller finds a GATT service and characteristic by UUID,
 * stores the characteristic as the client's current one, and then writes Notify to its client
 * characteristic configuration descriptor. The connect and GATT methods come in pairs, where the
 * sync form hands its async twin, its arguments and 3000 to AsyncToSyncHelper.AsyncToSync. The
 * scan list is shared between the watcher callback and callers, and both Add and Clear on it run
 * under _scanLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile ;
using Windows.Devices.Bluetooth.Advertisement;
using Selbera.Comm.Core;
using Selbera.IO.BLECommon;
using Selbera.Comm.Core.Data;
using Windows.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// Owns one advertisement watcher for its whole lifetime; Dispose stops that watcher and leaves
    /// connected clients as they are.
    /// </summary>
    public class Win10BLEDevice : IHostBLEDevice, IDisposable
    {
        BluetoothLEAdvertisementWatcher _watcher;
        /// <summary>
        /// Receives each client created by ConnectAsync.
        /// </summary>
        List<Win10BLECommClient> _connectedStations;
        /// <summary>
        /// Guards _scanedSlaveStations against the watcher callback and StartDiscovery running at
        /// the same time.
        /// </summary>
        object _scanLock;
        object _writerLok;

        const int Write_Capacity = 20;

        /// <summary>
        /// Same list object that the watcher callback appends to; assigning a new list through the
        /// setter sends later discoveries into the new list.
        /// </summary>
        private List<BLEStation> _scanedSlaveStations;
        public List<BLEStation> ScanedSlaveStations
        {
            get
            {
                return _scanedSlaveStations;
            }

            set
            {
                _scanedSlaveStations = value;
            }
        }

        /// <summary>
        /// The watcher is created and subscribed once here and never started, so every Start and
        /// Stop reuses the same handler.
        /// </summary>
        public Win10BLEDevice()
        {
            _watcher = null;
            _connectedStations = new List<Win10BLECommClient>();
            _scanLock = new object();
            _writerLok = new object();
            _scanedSlaveStations = new List<BLEStation>();

            _watcher = new BluetoothLEAdvertisementWatcher();
            _watcher.Received += ((BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args) => OnSlaveDiscoverd(sender, args));
        }

        /// <summary>
        /// Runs for each advertisement the watcher delivers and records a station only the first
        /// time its address is seen in the current run.
        /// </summary>
        private void OnSlaveDiscoverd(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            lock (_scanLock)
            {
                var station = _scanedSlaveStations.FirstOrDefault(s => s.Address == args.BluetoothAddress);
                // A repeat advertisement returns here, so the stored name, RSSI and payload stay
                // those of the first packet.
                if (null != station) return;

                // Maps each advertisement data type byte to its payload bytes.
                var bleData = new Dictionary<byte, byte[]>();
                foreach (var section in args.Advertisement.DataSections)
                {
                    byte[] data;
                    CryptographicBuffer.CopyToByteArray(section.Data, out data);
                    // When a packet carries the same data type twice, only the first section is
                    // kept.
                    if (!bleData.Any(t => t.Key == section.DataType))
                        bleData.Add(section.DataType, data);
                }

                // The {0:X} format drops leading zeros, so the loop pads to 12 digits; for example
                // 0xA1B2C3D4E5 gives "A1B2C3D4E5", which becomes "00A1B2C3D4E5".
                var hex = string.Format("{0:X}", args.BluetoothAddress);
                while (hex.Length < 12)
                {
                    hex = "0" + hex;
                }

                // For the Mac value, the regex puts a colon after every pair
                // ("00:A1:B2:C3:D4:E5:") and Trim(':') removes the trailing one.
                var slave = new BLEStation
                {
                    Name = args.Advertisement.LocalName,
                    Address = args.BluetoothAddress,
                    RSSI = args.RawSignalStrengthInDBm,
                    Advertisement = bleData,
                    Mac = Regex.Replace(hex, @"(\w{2})", "$1:").Trim(':')
                };
                _scanedSlaveStations.Add(slave);
            }
        }


        /// <summary>
        /// 开始扫描设备
        /// </summary>
        public void StartDiscovery()
        {
            // Clearing before Start means every discovery run begins with an empty list; stations
            // seen in an earlier run must advertise again to reappear. The watcher callback adds
            // under _scanLock, so the list is cleared under it too.
            lock (_scanLock) { _scanedSlaveStations.Clear(); }
            // Start returns at once, and stations then arrive through the Received handler while
            // the watcher runs.
            _watcher.Start();
        }

        /// <summary>
        /// 开始异步扫描
        /// </summary>
        /// <returns></returns>
        public async Task StartDiscoveryAsync()
        {
            // The returned task completes once Start has returned on a pool thread, not when
            // scanning ends.
            await Task.Run(() => StartDiscovery());
        }

        /// <summary>
        /// 停止扫描
        /// </summary>
        public void StopDiscovery()
        {
            // Stopping leaves the collected stations in place so they can still be read
            // afterwards.
            _watcher.Stop();
        }

        /// <summary>
        /// 异步停止扫描
        /// </summary>
        /// <returns></returns>
        public async Task StopDiscoveryAsync()
        {
            await Task.Run(() => StopDiscovery());
        }

        /// <summary>
        /// 返回扫描到的从机数据
        /// </summary>
        /// <returns></returns>
        public IList<BLEStation> GetScanedStations()
        {
            // Returns the live list and not a copy, so it keeps growing while the watcher runs and
            // is emptied by the next StartDiscovery.
            return _scanedSlaveStations;
        }

         /// <summary>
        /// 连接      
        /// </summary>
        public ICommClient Connect(BLEStation station, BLECommSettings settings)
        {
            return AsyncToSyncHelper.AsyncToSync(ConnectAsync, station, settings, 3000);
        }

        /// <summary>
        /// 异步连接
        /// </summary>
        /// <param name="station"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public async Task<ICommClient> ConnectAsync(BLEStation station, BLECommSettings settings)
        {
            // A null device means no device could be resolved for the address, and the method then
            // returns null.
            var bleDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(station.Address);
            if (null != bleDevice) 
            {
                // Each client created here is also added to _connectedStations.
                Win10BLECommClient comm = new Win10BLECommClient(bleDevice);
                if (null != comm) _connectedStations.Add(comm);
                return comm;
            }
            return null;
        }

        /// <summary>
        /// 连接   
        /// </summary>
        public ICommClient ConnectAndOpenDefaultCharacteristic(BLEStation station, BLECommSettings settings)
        {
            return AsyncToSyncHelper.AsyncToSync(ConnectAndOpenDefaultCharacteristicAsync, station, settings, 3000);
        }

        /// <summary>
        /// 异步连接，并设置特征值
        /// </summary>
        /// <param name="station"></param>
        /// <param name="settings"></param>
        /// <returns></returns>
        public async Task<ICommClient> ConnectAndOpenDefaultCharacteristicAsync(BLEStation station, BLECommSettings settings)
        {
            // A null station returns null before any Bluetooth call is made.
            if (null == station) return null;
            var client = await this.ConnectAsync(station, settings);
            if (null == client) return null;
            // Settings are applied first, so the client carries them even when the UUIDs below do
            // not parse.
            client.SetCommSettings(settings);
            _connectedStations.Add(client as Win10BLECommClient);

            Guid serviceUuid;
            bool succ = Guid.TryParse(settings.ServiceUuid, out serviceUuid);
            Guid characteristicUuid;
            // The first TryParse always runs, and succ is true only when both UUID strings parse.
            succ = Guid.TryParse(settings.CharacteristicUuid, out characteristicUuid) && succ;
           
            // If either UUID fails to parse, or the characteristic cannot be set, the connected
            // client is still returned, with no current characteristic set by this call and
            // notifications not enabled.
            if(succ) await this.SetCurrentCharacteristicAsync(client, characteristicUuid, serviceUuid);
            return client;
        }
       
        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="client"></param>
        public void DisConnect(ICommClient client)
        {
            // A client of another type is ignored and is not closed.
            Win10BLECommClient comm = client as Win10BLECommClient;
            if (null != comm) client.Close();
        }

        /// <summary>
        /// 异步断开
        /// </summary>
        public async Task DisConnectAsync(ICommClient client)
        {
            // Runs DisConnect on a pool thread.
            await Task.Run(() => DisConnect(client));
        }

        /// <summary>
        /// 指定uuid获取服务
        /// </summary>
        /// <returns></returns>
        internal GattDeviceService GetServiceForUuid(ICommClient comm, Guid serviceUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(GetServiceForUuidAsync, comm, serviceUuid, 3000);
        }

        /// <summary>
        /// 异步指定uuid获取服务
        /// </summary>
        /// <returns></returns>
        async internal Task<GattDeviceService> GetServiceForUuidAsync(ICommClient comm, Guid serviceUuid)
        {
            var client = comm as Win10BLECommClient;
            if(client == null) return null; 

            // Asks the device for services that match the UUID and takes the first one; an empty
            // result gives null.
            GattDeviceServicesResult result = await client.DeviceHandle.GetGattServicesForUuidAsync(serviceUuid); 
            if(result != null && result.Services.Count >= 1)
            {
                 return result.Services[0];
            }            
           
            return null;
        }

        /// <summary>
        /// 枚举客户端服务
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public IList<BLEGattService> GetServices(ICommClient comm)
        {
            return AsyncToSyncHelper.AsyncToSync(GetServicesAsync, comm, 3000);
        }

        /// <summary>
        /// Returns an empty list, never null, for a client of another type or a null result, and
        /// copies only each service UUID.
        /// </summary>
        public async Task<IList<BLEGattService>> GetServicesAsync(ICommClient comm)
        {
            List<BLEGattService> services = new List<BLEGattService>();

            var client = comm as Win10BLECommClient;
            if (client == null) return services;

            GattDeviceServicesResult result = await client.DeviceHandle.GetGattServicesAsync();

            if(result == null) return services;
            foreach(var service in result.Services)
            {
               services.Add(new BLEGattService{ Uuid = service.Uuid});
            }

            return services;
        }

        /// <summary>
        /// 同步获取客户端特征值
        /// </summary>
        public IList<BLEGattCharacteristic> GetCharacteristics(ICommClient comm, BLEGattService service)
        {
            return AsyncToSyncHelper.AsyncToSync(GetCharacteristicsAsync, comm, service, 3000);
        }

        /// <summary>
        /// 异步获取客户端特征值
        /// </summary>
        public async Task<IList<BLEGattCharacteristic>> GetCharacteristicsAsync(ICommClient comm, BLEGattService service)
        {
            List<BLEGattCharacteristic> characteristics = new List<BLEGattCharacteristic>();
            // The service is looked up again on the device by the UUID of the given
            // BLEGattService, and the first match is used.
            var bleService = await this.GetServiceForUuidAsync(comm, service.Uuid);
            if(null == bleService) return characteristics;
            GattCharacteristicsResult result = await bleService.GetCharacteristicsAsync();
            if(null == result) return characteristics;

            foreach(GattCharacteristic chara in result.Characteristics)
            {
               // Only the UUID of each characteristic is copied out.
               characteristics.Add(new BLEGattCharacteristic{ Uuid = chara.Uuid});
            }
        
            return characteristics;
        }

        /// <summary>
        ///  指定uuid获取服务的特征值
        /// </summary>
        /// <param name="service"></param>
        /// <param name="characteristicUuid"></param>
        /// <returns></returns>
        internal GattCharacteristic GetCharacteristicsForUuid(GattDeviceService service, Guid characteristicUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(GetCharacteristicsForUuidAsync, service, characteristicUuid, 3000);
        }

         /// <summary>
        /// 异步指定uuid获取服务的特征值
        /// </summary>
        /// <param name="service"></param>
        /// <param name="characteristicUuid"></param>
        /// <returns></returns>
        internal async Task<GattCharacteristic> GetCharacteristicsForUuidAsync(GattDeviceService service, Guid characteristicUuid)
        {
            // Returns the first characteristic with the UUID, or null when the service has none.
            GattCharacteristicsResult result = await service.GetCharacteristicsForUuidAsync(characteristicUuid);
            if (result.Characteristics.Count < 1) return null;
            return result.Characteristics[0];
        }

        /// <summary>
        /// 设置当前特征值
        /// </summary>
        /// <param name="characteristicUuid"></param>
        public bool SetCurrentCharacteristic(ICommClient comm, Guid characteristicUuid, Guid serviceUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(this.SetCurrentCharacteristicAsync, comm, characteristicUuid, serviceUuid, 3000);
        }

        /// <summary>
        /// 异步设置当前特征值
        /// </summary>
        public async Task<bool> SetCurrentCharacteristicAsync(ICommClient comm, Guid characteristicUuid, Guid serviceUuid)
        {
            var bleClient = comm as Win10BLECommClient;
            if(bleClient == null) return false;
            // When the client's current characteristic already has this UUID, the service lookup
            // is skipped and serviceUuid is not used, so only notifications are enabled again.
            if(bleClient.Characteristic != null && bleClient.Characteristic.Uuid.Equals(characteristicUuid))
            {
                return await OpenNotifyAsync(comm, bleClient.Characteristic);
            }
            var service = await GetServiceForUuidAsync(comm, serviceUuid);
            if (null == service) return false;
            var characteristic = await GetCharacteristicsForUuidAsync(service, characteristicUuid);
            if (null == characteristic) return false;
            // The characteristic must become the client's current one before OpenNotifyAsync runs,
            // because that method returns false for any characteristic other than the current one.
            bleClient.SetCurrentCharacteristic(characteristic);
            bool succ = await OpenNotifyAsync(comm, characteristic);
            return succ;
        }

        /// <summary>
        /// 同步打开通知
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="characteristic"></param>
        internal bool OpenNotify(ICommClient comm, GattCharacteristic characteristic)
        {
            return AsyncToSyncHelper.AsyncToSync(OpenNotifyAsync, comm, characteristic, 3000);
        }

        /// <summary>
        /// 异步打开通知
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="characteristic"></param>
        internal async Task<bool> OpenNotifyAsync(ICommClient comm, GattCharacteristic characteristic)
        {
            var commClient = comm as Win10BLECommClient;
            // Returns false for a client of another type or when the characteristic's UUID differs
            // from the client's current one.
            if (commClient == null || commClient.Characteristic.Uuid != characteristic.Uuid) return false;
            // Writing Notify to the descriptor asks the peripheral to push value changes, and true
            // comes back only on GattCommunicationStatus.Success.
            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            return status == GattCommunicationStatus.Success;
        }

       /// <summary>
        /// 打开默认通知
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="characteristicUuid"></param>
        public bool OpenNotify(ICommClient comm, Guid characteristicUuid)
        {
            return AsyncToSyncHelper.AsyncToSync(OpenNotifyAsync, comm, characteristicUuid, 3000);
        }
  
        /// <summary>
        /// 异步打开通知
        /// </summary>
        /// <param name="comm"></param>
        /// <param name="characteristicUuid"></param>
        public async Task<bool> OpenNotifyAsync(ICommClient comm, Guid characteristicUuid)
        {
            var commClient = comm as Win10BLECommClient;
            // This overload works only on the client's current characteristic; the UUID is just
            // checked against it, and a client with none gives false.
            if (commClient == null || commClient.Characteristic?.Uuid != characteristicUuid) return false;
            GattCharacteristic characteristic = commClient.Characteristic;
            // Same descriptor write as the overload that takes a GattCharacteristic.
            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            return status == GattCommunicationStatus.Success;
        }
       
        #region IDispose
        /// <summary>
        /// Stops the watcher only while its status is Started, so calling Dispose again or after
        /// StopDiscovery makes no further Stop call.
        /// </summary>
        public void Dispose()
        {
            if (_watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                _watcher.Stop();
            }
        }
        #endregion

    }
}
