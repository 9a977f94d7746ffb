/*
 * Carries only a GATT service's UUID, as listed by GetServices.
 */
using System;

namespace Selbera.IO.BLECommon
{
    /// <summary>
    /// GATT服务
    /// </summary>
    public class BLEGattService
    {
        public Guid Uuid { get; set; }
    }
}
