using System;

namespace Selbera.IO.Win10BLE
{
    /// <summary>
    /// 自定义服务UUID
    /// </summary>
    public static class BLEUuids
    {
        /// <summary>
        /// The service that stations of the name format advertise.
        /// </summary>
        public static readonly Guid CUSTOM_SERVICE = new Guid("2e190001-5e1b-4c0a-9a7d-3f6b0c1d2e01");

        /// <summary>
        /// The communication service of the ATC devices, which prompt "CODE?" after connecting.
        /// </summary>
        public static readonly Guid ATC_COMMUNICATION_SERVICE = new Guid("2e190810-5e1b-4c0a-9a7d-3f6b0c1d2e01");
    }
}
