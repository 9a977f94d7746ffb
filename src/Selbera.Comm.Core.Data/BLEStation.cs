/*
 * Holds what a BLE scan reports for one peripheral: its name, numeric address, signal strength and
 * raw advertisement sections, with Mac, Pid, Vid and AdvVersion kept as separate fields.
 */
using System.Collections.Generic;

namespace Selbera.Comm.Core.Data
{
    /// <summary>
    /// 扫描到的BLE从机
    /// </summary>
    public class BLEStation
    {
        public string Name { get; set; }

        public ulong Address { get; set; }

        public short RSSI { get; set; }

        /// <summary>
        /// Advertisement data: AD type to bytes.
        /// </summary>
        public Dictionary<byte, byte[]> Advertisement { get; set; }

        /// <summary>
        /// Stored independently of Address; nothing in this class keeps the two in step.
        /// </summary>
        public string Mac { get; set; }

        public string Pid { get; set; }

        public string Vid { get; set; }

        public int AdvVersion { get; set; }
    }
}
