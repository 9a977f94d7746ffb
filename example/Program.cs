/*
 * Puts a simulated peripheral in range that sends each CRLF-ended line back in upper case as a
 * notification. It then scans for that peripheral by pid and vid and connects with one
 * characteristic used for both notify and write. Finally it sends the command-line words as one
 * line. Exit code 1 means no arguments, 2 means no station was found, and 0 means the exchange
 * finished, whether or not a reply came.
 */
using System;
using System.Linq;
using System.Text;
using Selbera.Comm.Commander;
using Selbera.IO.BLECommon;
using Selbera.IO.Win10BLE;
using Windows.Devices.Bluetooth.Simulation;

namespace Example
{
    /// <summary>
    /// Finds a simulated peripheral, connects to it and sends it the text given on the command line.
    /// </summary>
    public static class Program
    {
        static readonly Guid Service = new Guid("0000aa00-0000-1000-8000-00805f9b34fb");
        static readonly Guid Characteristic = new Guid("0000aa01-0000-1000-8000-00805f9b34fb");

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- \"text to send\"");
                return 1;
            }

            // The device, played by the stand-in's radio: it advertises vid 2E19 and pid 0001 in
            // manufacturer data and answers each line written to it in upper case.
            var peripheral = new SimulatedPeripheral(0x001A2B3C4D5E, -55);
            // AD type 0x09 is the complete local name, so the watcher reports the LocalName Demo.
            peripheral.DataSections[0x09] = Encoding.ASCII.GetBytes("Demo");
            peripheral.DataSections[0xFF] = new byte[] { 0x19, 0x2E, 0x01, 0x00, 0x01, 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
            peripheral.AddService(Service, Characteristic);
            var line = new StringBuilder();
            // Writes may arrive in pieces, so bytes pile up in line until it ends with CRLF; then
            // the whole line, for example "hi\r\n", is notified back as "HI\r\n" and the buffer is
            // cleared.
            peripheral.Written = (uuid, data) =>
            {
                line.Append(Encoding.ASCII.GetString(data));
                if (line.ToString().EndsWith("\r\n"))
                {
                    peripheral.Notify(Characteristic, Encoding.ASCII.GetBytes(line.ToString().ToUpperInvariant()));
                    line.Clear();
                }
            };
            // Must happen before the scan, which can only find peripherals that are in range.
            peripheral.ComeInRange();

            var station = new WindowsBLEScanner().ScanStation("0001", "2E19").FirstOrDefault();
            if (station == null)
            {
                Console.WriteLine("no station found");
                return 2;
            }
            Console.WriteLine("found {0} ({1})", station.Name, station.Mac);

            using (var device = new Win10BLEDevice())
            using (var client = device.ConnectAndOpenDefaultCharacteristic(station, new BLECommSettings(station.Address, Service.ToString(), Characteristic.ToString())))
            {
                // Makes one attempt and waits up to 1000 ms for the reply to start; the reply ends
                // at CRLF or after 300 ms of silence.
                var policy = new iPolicy { TryCount = 1, RequestTimeOut = 1000, ReceiveIdleTimeOut = 300, Eof = "\r\n".ToCharArray() };
                var result = client.Execute(new iCommand { Data = Encoding.ASCII.GetBytes(string.Join(" ", args) + "\r\n") }, policy);
                Console.WriteLine(result.Data == null ? "no reply" : "reply: " + Encoding.ASCII.GetString(result.Data).TrimEnd());
            }
            return 0;
        }
    }
}
