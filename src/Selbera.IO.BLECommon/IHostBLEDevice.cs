/*
 * Declares the host side of BLE: discovering stations, connecting to one to get an ICommClient,
 * and browsing and choosing the GATT service and characteristic that client uses. Each operation
 * comes in a blocking form and a Task form. The example calls ConnectAndOpenDefaultCharacteristic
 * with a scanned BLEStation and BLECommSettings naming the service and characteristic, then
 * disposes the returned client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Selbera.Comm.Core;
using Selbera.Comm.Core.Data;

namespace Selbera.IO.BLECommon
{
    /// <summary>
    /// 主机BLE设备：扫描、连接与GATT浏览
    /// </summary>
    public interface IHostBLEDevice
    {
        List<BLEStation> ScanedSlaveStations { get; set; }

        void StartDiscovery();

        Task StartDiscoveryAsync();

        void StopDiscovery();

        Task StopDiscoveryAsync();

        IList<BLEStation> GetScanedStations();

        ICommClient Connect(BLEStation station, BLECommSettings settings);

        Task<ICommClient> ConnectAsync(BLEStation station, BLECommSettings settings);

        ICommClient ConnectAndOpenDefaultCharacteristic(BLEStation station, BLECommSettings settings);

        Task<ICommClient> ConnectAndOpenDefaultCharacteristicAsync(BLEStation station, BLECommSettings settings);

        void DisConnect(ICommClient client);

        Task DisConnectAsync(ICommClient client);

        IList<BLEGattService> GetServices(ICommClient comm);

        Task<IList<BLEGattService>> GetServicesAsync(ICommClient comm);

        IList<BLEGattCharacteristic> GetCharacteristics(ICommClient comm, BLEGattService service);

        Task<IList<BLEGattCharacteristic>> GetCharacteristicsAsync(ICommClient comm, BLEGattService service);

        /// <summary>
        /// Takes the characteristic UUID before the service UUID.
        /// </summary>
        bool SetCurrentCharacteristic(ICommClient comm, Guid characteristicUuid, Guid serviceUuid);

        Task<bool> SetCurrentCharacteristicAsync(ICommClient comm, Guid characteristicUuid, Guid serviceUuid);

        bool OpenNotify(ICommClient comm, Guid characteristicUuid);

        Task<bool> OpenNotifyAsync(ICommClient comm, Guid characteristicUuid);
    }
}
