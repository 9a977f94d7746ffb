/*
 * ConnectDeviceAsync reads services Cached for Cache and Uncached otherwise.
 */
namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// 读取GATT服务的方式：缓存或设备
    /// </summary>
    public enum GattServicesQueryType
    {
        Cache,
        Live,
    }
}
