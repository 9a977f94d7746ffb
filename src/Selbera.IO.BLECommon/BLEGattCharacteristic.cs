/*
 * Carries only a characteristic's UUID, as listed by GetCharacteristics.
 */
using System;

namespace Selbera.IO.BLECommon
{
    /// <summary>
    /// GATT特征值
    /// </summary>
    public class BLEGattCharacteristic
    {
        public Guid Uuid { get; set; }
    }
}
