using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selbera.Comm.Commander;
using Windows.Devices.Bluetooth.Simulation;
using Xunit;

// The stand-in's radio is shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selbera.IO.Win10BLE.Tests
{
    /// <summary>
    /// Brings simulated peripherals in range for one test and takes them out when it ends.
    /// </summary>
    public sealed class TestRadio : IDisposable
    {
        public static readonly Guid Service = new Guid("0000aa00-0000-1000-8000-00805f9b34fb");
        public static readonly Guid Notify = new Guid("0000aa01-0000-1000-8000-00805f9b34fb");
        public static readonly Guid Write = new Guid("0000aa02-0000-1000-8000-00805f9b34fb");

        readonly List<SimulatedPeripheral> _peripherals = new List<SimulatedPeripheral>();

        public static iPolicy Policy(int tryCount = 1, int requestTimeOut = 500, int receiveIdleTimeOut = 300)
        {
            return new iPolicy { TryCount = tryCount, RequestTimeOut = requestTimeOut, ReceiveIdleTimeOut = receiveIdleTimeOut, Eof = "\r\n".ToCharArray() };
        }

        public static iCommand Command(string text)
        {
            return new iCommand { Data = Encoding.ASCII.GetBytes(text) };
        }

        public static string Text(iResult result)
        {
            return result.Data == null ? null : Encoding.ASCII.GetString(result.Data);
        }

        public T Add<T>(T peripheral) where T : SimulatedPeripheral
        {
            _peripherals.Add(peripheral);
            peripheral.ComeInRange();
            return peripheral;
        }

        /// <summary>
        /// A station in range that advertises a complete local name (when given) and one more section.
        /// </summary>
        public SimulatedPeripheral Station(ulong address, string name, byte type, byte[] data)
        {
            var station = new SimulatedPeripheral(address, -60);
            if (name != null)
                station.DataSections[0x09] = Encoding.ASCII.GetBytes(name);
            station.DataSections[type] = data;
            return Add(station);
        }

        /// <summary>
        /// A 128-bit service UUID as advertised: its bytes in the reverse of reading order.
        /// </summary>
        public static byte[] Advertised(Guid service)
        {
            return Convert.FromHexString(service.ToString("N")).Reverse().ToArray();
        }

        public void Dispose()
        {
            foreach (var peripheral in _peripherals)
            {
                peripheral.LeaveRange();
            }
        }
    }

    /// <summary>
    /// A peripheral that answers each command ended by "\r\n", written to its write
    /// characteristic, with the command in upper case, notified on its notify characteristic.
    /// </summary>
    public class EchoPeripheral : SimulatedPeripheral
    {
        readonly StringBuilder _command = new StringBuilder();

        public EchoPeripheral(ulong address, Guid service, Guid notify, Guid write)
            : base(address, -50)
        {
            AddService(service, notify == write ? new[] { notify } : new[] { notify, write });
            Written = (uuid, data) =>
            {
                lock (Writes) { Writes.Add(data); }
                if (uuid != write || !Answers)
                    return;
                _command.Append(Encoding.ASCII.GetString(data));
                var text = _command.ToString();
                if (text.EndsWith("\r\n"))
                {
                    _command.Clear();
                    Notify(notify, Encoding.ASCII.GetBytes(text.ToUpperInvariant()));
                }
            };
        }

        public EchoPeripheral(ulong address)
            : this(address, TestRadio.Service, TestRadio.Notify, TestRadio.Write)
        {
        }

        public bool Answers { get; set; } = true;

        /// <summary>
        /// Each write that reached the peripheral.
        /// </summary>
        public List<byte[]> Writes { get; } = new List<byte[]>();
    }
}
