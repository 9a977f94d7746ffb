/*
 * Feeds advertisements from the simulated radio to three scanning entry points and checks which
 * stations each accepts and what it parses from them. Every test brings its stations in through
 * TestRadio and disposes it, so they leave range before the next test. BringStations and
 * AssertAccepted hold one set of six stations and the three addresses that the full pid and vid
 * lists must yield. This keeps the scanner test and the comm client test on the same rules.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Selbera.Comm.Core.Data;
using Xunit;

namespace Selbera.IO.Win10BLE.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Sorted by address, these come in the order name, short, long. The pid and version
        /// assertions below rely on that order.
        /// </summary>
        const ulong NameStation = 0x1A2B3C4D01, ShortStation = 0x1A2B3C4D02, LongStation = 0x1A2B3C4D03;

        static readonly List<string> Pids = new List<string> { "123", "1234", "P001" };
        static readonly List<string> Vids = new List<string> { "2E19" };

        /// <summary>
        /// A complete list of two 128-bit service UUIDs, the custom service second.
        /// </summary>
        static readonly byte[] ServiceList = TestRadio.Advertised(TestRadio.Service).Concat(TestRadio.Advertised(BLEUuids.CUSTOM_SERVICE)).ToArray();

        /// <summary>
        /// One station in each accepted format, then three that no rule accepts: no local name, a
        /// foreign service and a foreign vid.
        /// </summary>
        static void BringStations(TestRadio radio)
        {
            // Shared six-byte tail of the manufacturer sections; no assertion checks its value.
            var mac = new byte[] { 1, 2, 3, 4, 5, 6 };
            radio.Station(NameStation, "A123ab9F", 0x07, ServiceList);
            // The test expects bytes 0x19, 0x2E to read as vid "2E19" and 0x34, 0x12 as pid
            // "1234", low byte first.
            radio.Station(ShortStation, "Meter", 0xFF, new byte[] { 0x19, 0x2E, 0x34, 0x12, 7 }.Concat(mac).ToArray());
            // Same vid, then the pid as the ASCII text "P001", the tail and one more byte. The
            // test expects version 3 for this longer form and 2 for the short one.
            radio.Station(LongStation, "Scale", 0xFF, new byte[] { 0x19, 0x2E, (byte)'P', (byte)'0', (byte)'0', (byte)'1' }.Concat(mac).Append((byte)0).ToArray());
            // Same bytes as the short station but no name section, and it is not accepted.
            radio.Station(0x1A2B3C4D04, null, 0xFF, new byte[] { 0x19, 0x2E, 0x34, 0x12, 7 }.Concat(mac).ToArray());
            // Same name as the name station, but its service list lacks the custom service.
            radio.Station(0x1A2B3C4D05, "A123ab9F", 0x07, TestRadio.Advertised(TestRadio.Service));
            radio.Station(0x1A2B3C4D06, "Other", 0xFF, new byte[] { 0x11, 0x11, 0x34, 0x12, 7 }.Concat(mac).ToArray());
        }

        static void AssertAccepted(List<BLEStation> stations)
        {
            // Orders by address so the check does not depend on the order of discovery.
            Assert.Equal(new[] { NameStation, ShortStation, LongStation }, stations.Select(s => s.Address).OrderBy(a => a));
        }

        [Fact]
        public void ScannerFindsTheStationsTheRulesAccept()
        {
            using (var radio = new TestRadio())
            {
                BringStations(radio);
                var scanner = new WindowsBLEScanner();

                var stations = scanner.FindStionList(Pids, Vids).OrderBy(s => s.Address).ToList();

                AssertAccepted(stations);
                Assert.Equal(new[] { "123", "1234", "P001" }, stations.Select(s => s.Pid));
                Assert.All(stations, s => Assert.Equal("2E19", s.Vid));
                // Versions 1, 2 and 3 belong to the name, short and long formats, in address
                // order.
                Assert.Equal(new[] { 1, 2, 3 }, stations.Select(s => s.AdvVersion));
                Assert.Equal("A123ab9F", stations[0].Name);
                // The 40-bit address is printed as six colon-separated bytes, so it gains a
                // leading 00.
                Assert.Equal("00:1A:2B:3C:4D:01", stations[0].Mac);
                Assert.Equal(-60, stations[0].RSSI);
                // Two sections are kept for this station: the local name and the service list.
                Assert.Equal(2, stations[0].Advertisement.Count);
            }
        }

        [Fact]
        public void EmptyPidEntryAcceptsManufacturerFormatsOnly()
        {
            using (var radio = new TestRadio())
            {
                BringStations(radio);
                var expected = new[] { ShortStation, LongStation };

                // With an empty pid, the name-format station is no longer accepted and only the
                // two manufacturer-data stations remain. Both scanners must agree on this.
                Assert.Equal(expected, new WindowsBLEScanner().ScanStation("", "2E19").Select(s => s.Address).OrderBy(a => a));
                Assert.Equal(expected, new Windows10BleCommClient().ScanStation("", "2E19").Select(s => s.Address).OrderBy(a => a));
            }
        }

        [Fact]
        public async Task DeviceDiscoveryListsEachStationOnceWhileItRuns()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                // Discovery takes no pid or vid, so a zero-filled section is listed like any
                // other.
                radio.Station(0x2A0001, "First", 0xFF, new byte[11]);
                await device.StartDiscoveryAsync();
                // Added after the start; it is seen only because discovery keeps running.
                radio.Station(0x2A0002, "Second", 0xFF, new byte[11]);
                Assert.Equal(new ulong[] { 0x2A0001, 0x2A0002 }, device.GetScanedStations().Select(s => s.Address));

                await device.StopDiscoveryAsync();
                radio.Station(0x2A0003, "Third", 0xFF, new byte[11]);
                // Once discovery stops, stations coming into range are not added.
                Assert.Equal(2, device.ScanedSlaveStations.Count);

                device.StartDiscovery();
                // Restarting finds Third, which is already in range, and keeps the two found
                // before.
                Assert.Equal(new ulong[] { 0x2A0001, 0x2A0002, 0x2A0003 }, device.GetScanedStations().Select(s => s.Address).OrderBy(a => a));
                device.StopDiscovery();
                device.StartDiscovery();
                // Stopping and starting again adds no duplicates of stations still in range.
                Assert.Equal(3, device.GetScanedStations().Count);

                // Disposed inside the using block, so the later station shows that a disposed
                // device stops listening. The block then disposes it a second time.
                device.Dispose();
                radio.Station(0x2A0004, "Fourth", 0xFF, new byte[11]);
                Assert.Equal(3, device.GetScanedStations().Count);
            }
        }

        [Fact]
        public void CommClientScansAndFindsStations()
        {
            using (var radio = new TestRadio())
            {
                BringStations(radio);
                var client = new Windows10BleCommClient();

                AssertAccepted(client.ScanStationByList(Pids, Vids));
                var found = client.ScanStation("123", "2E19");
                Assert.Equal(new[] { NameStation }, found.Select(s => s.Address));
                // The service list is kept byte for byte under its section type, 7.
                Assert.Equal(ServiceList, found[0].Advertisement[7]);
#pragma warning disable CS0612
                Assert.Equal(NameStation, client.Find("123").Address);
                Assert.Equal(LongStation, client.Find("Scale").Address);
#pragma warning restore CS0612
            }
        }
    }
}
