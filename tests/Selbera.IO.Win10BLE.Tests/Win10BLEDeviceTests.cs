/*
 * Drives a Win10BLEDevice against echo peripherals: connecting, browsing GATT, exchanging commands
 * through the client it returns, and the timing rules of Execute. Open adds a peripheral whose
 * notify and write characteristic are one and the same. It binds a client as
 * ConnectAndOpenDefaultCharacteristic does, because Settings names no write UUID. Several tests
 * replace the peripheral's Written handler to script replies. Doing so also drops the default echo
 * and write log, unless the new handler does that work itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Selbera.Comm.Core;
using Selbera.Comm.Core.Data;
using Selbera.IO.BLECommon;
using Xunit;

namespace Selbera.IO.Win10BLE.Tests
{
    public class Win10BLEDeviceTests
    {
        /// <summary>
        /// Address 0 and no write UUID: the station comes with each call, and writes go to the
        /// notify characteristic.
        /// </summary>
        static readonly BLECommSettings Settings = new BLECommSettings(0, TestRadio.Service.ToString(), TestRadio.Notify.ToString());

        /// <summary>
        /// A device in range whose one characteristic both notifies and is written, and a client
        /// bound to it as ConnectAndOpenDefaultCharacteristic binds it.
        /// </summary>
        static ICommClient Open(TestRadio radio, Win10BLEDevice device, ulong address, out EchoPeripheral peripheral)
        {
            // Notify is passed as both notify and write, so the one characteristic echoes what is
            // written to it.
            peripheral = radio.Add(new EchoPeripheral(address, TestRadio.Service, TestRadio.Notify, TestRadio.Notify));
            return device.ConnectAndOpenDefaultCharacteristic(new BLEStation { Address = address }, Settings);
        }

        [Fact]
        public async Task ConnectsToAStationInRangeAndDisconnects()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                radio.Add(new EchoPeripheral(0x3A0001, TestRadio.Service, TestRadio.Notify, TestRadio.Notify));
                var station = new BLEStation { Address = 0x3A0001 };

                Assert.IsType<Win10BLECommClient>(device.Connect(station, Settings));
                // No peripheral has this address, so the connect yields null instead of a client.
                Assert.Null(await device.ConnectAsync(new BLEStation { Address = 0x3A00FF }, Settings));

                var client = await device.ConnectAndOpenDefaultCharacteristicAsync(station, Settings);
                // The client keeps the very settings object it was opened with.
                Assert.Same(Settings, client.Settings);
                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"), TestRadio.Policy())));

                await device.DisConnectAsync(client);
                // After disconnecting, Execute returns a result whose Data is null.
                Assert.Null(client.Execute(TestRadio.Command("hello\r\n"), TestRadio.Policy()).Data);
            }
        }

        [Fact]
        public void BrowsesGattAndPicksACharacteristic()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                EchoPeripheral peripheral;
                var client = Open(radio, device, 0x3A0002, out peripheral);
                var other = Guid.NewGuid();
                // Added after the first client connected; the second connect sees both services.
                peripheral.AddService(other, TestRadio.Write);
                var client2 = device.Connect(new BLEStation { Address = 0x3A0002 }, Settings);
                // Write is not yet client2's current characteristic, so its notifications cannot
                // be opened.
                Assert.False(device.OpenNotify(client2, TestRadio.Write));

                Assert.Equal(new[] { TestRadio.Service, other }, device.GetServices(client2).Select(s => s.Uuid));
                Assert.Equal(new[] { TestRadio.Write }, device.GetCharacteristics(client2, new BLEGattService { Uuid = other }).Select(c => c.Uuid));

                // Binds client2 to the other service's Write characteristic. Opening its notify
                // then succeeds, while the default one no longer does for this client.
                Assert.True(device.SetCurrentCharacteristic(client2, TestRadio.Write, other));
                Assert.True(device.OpenNotify(client2, TestRadio.Write));
                Assert.False(device.OpenNotify(client2, TestRadio.Notify));
                // The first client is unaffected and still opens its own characteristic.
                Assert.True(device.OpenNotify(client, TestRadio.Notify));

                peripheral.Notify(TestRadio.Write, Encoding.ASCII.GetBytes("ok"));
                byte[] data;
                // A notification reaches only the client bound to that characteristic: two bytes
                // for client2, none for client.
                Assert.Equal(2, client2.Read(out data));
                Assert.Equal(0, client.Available);
            }
        }

        [Fact]
        public void ExchangesRequestsAndReplies()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                EchoPeripheral peripheral;
                var client = Open(radio, device, 0x3A0003, out peripheral);
                client.Policy = TestRadio.Policy();
                var received = new List<byte[]>();
                // DataReceived fires once per reply, which Assert.Single checks after the first
                // exchange.
                client.DataReceived += (sender, data) => received.Add(data);

                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"))));
                Assert.Single(received);

                // ExetuteNonQuery sends without waiting, leaving the echo for ExecuteScalar to
                // collect.
                client.ExetuteNonQuery(TestRadio.Command("ping\r\n"));
                Assert.Equal("PING\r\n", TestRadio.Text(client.ExecuteScalar()));

                // The second argument is an offset. "xxab\r\n" from 2 sends "ab\r\n", and the next
                // call sends 4 bytes from offset 1, "cd\r\n".
                client.Write(Encoding.ASCII.GetBytes("xxab\r\n"), 2);
                client.Write(Encoding.ASCII.GetBytes("xcd\r\nx"), 1, 4);
                // Gives both echoes time to arrive before the buffer is read.
                Thread.Sleep(50);
                byte[] reply;
                // Reading 3 of the 8 echoed bytes leaves the rest, starting at the \n, for the
                // next read.
                Assert.Equal(3, client.Read(out reply, 3));
                Assert.Equal("AB\r", Encoding.ASCII.GetString(reply));
                client.Read(out reply);
                Assert.Equal("\nCD\r\n", Encoding.ASCII.GetString(reply));

                client.Close();
                // After Close, later requests come back with null data.
                Assert.Null(client.Execute(TestRadio.Command("hello\r\n")).Data);
            }
        }

        [Fact]
        public void ExecuteEndsAtEofAcrossNotificationsAfterDroppingLeadingEof()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                EchoPeripheral peripheral;
                var client = Open(radio, device, 0x3A0004, out peripheral);
                // The radio's own thread, as on Windows: a busy thread pool can't hold the reply back.
                peripheral.Written = (uuid, data) => new Thread(() =>
                {
                    // Starts with a leading \r\n, which Execute drops instead of taking it as the
                    // end of the reply.
                    peripheral.Notify(TestRadio.Notify, Encoding.ASCII.GetBytes("\r\nHEL"));
                    Thread.Sleep(100);
                    // The end marker is split: \r here, and \n in the next notification 100 ms
                    // later.
                    peripheral.Notify(TestRadio.Notify, Encoding.ASCII.GetBytes("LO\r"));
                    Thread.Sleep(100);
                    peripheral.Notify(TestRadio.Notify, Encoding.ASCII.GetBytes("\n"));
                }).Start();

                var watch = Stopwatch.StartNew();
                // The idle timeout of 2000 is far longer than the roughly 200 ms the notifications
                // take.
                var result = client.Execute(TestRadio.Command("hello\r\n"), TestRadio.Policy(receiveIdleTimeOut: 2000));

                Assert.Equal("HELLO\r\n", TestRadio.Text(result));
                // Under 1500 ms shows that Execute returned at the end marker and did not wait out
                // the idle timeout.
                Assert.True(watch.ElapsedMilliseconds < 1500);
            }
        }

        [Fact]
        public void ExecuteReturnsWhatCameAtTheIdleTimeout()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                EchoPeripheral peripheral;
                var client = Open(radio, device, 0x3A0005, out peripheral);
                // Replaces the echo: every write gets "PART", with no end marker.
                peripheral.Written = (uuid, data) => peripheral.Notify(TestRadio.Notify, Encoding.ASCII.GetBytes("PART"));

                // Three tries are allowed, yet the partial reply comes back once, just as it stood
                // when the idle timeout ran out.
                Assert.Equal("PART", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"), TestRadio.Policy(tryCount: 3))));
            }
        }

        [Fact]
        public void ExecuteTriesAgainAfterSilence()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                EchoPeripheral peripheral;
                var client = Open(radio, device, 0x3A0006, out peripheral);
                // Writes are still logged, but nothing is answered.
                peripheral.Answers = false;
                var command = TestRadio.Command("hello\r\n");

                // Two unanswered tries of 100 each give null data and exactly two writes.
                Assert.Null(client.Execute(command, TestRadio.Policy(tryCount: 2, requestTimeOut: 100)).Data);
                Assert.Equal(2, peripheral.Writes.Count);

                // The new handler logs writes itself. The fourth write, which is this Execute's
                // second try, gets the reply.
                peripheral.Written = (uuid, data) =>
                {
                    peripheral.Writes.Add(data);
                    if (peripheral.Writes.Count == 4)
                        peripheral.Notify(TestRadio.Notify, Encoding.ASCII.GetBytes("HELLO\r\n"));
                };
                // The first try goes unanswered and the retry succeeds.
                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(command, TestRadio.Policy(tryCount: 2, requestTimeOut: 100))));
            }
        }

        [Fact]
        public void WritesInChunksOfTwentyBytes()
        {
            using (var radio = new TestRadio())
            using (var device = new Win10BLEDevice())
            {
                EchoPeripheral peripheral;
                var client = Open(radio, device, 0x3A0007, out peripheral);

                // Writes 45 zero bytes without waiting for a reply.
                client.ExetuteNonQuery(new Selbera.Comm.Commander.iCommand { Data = new byte[45] });

                // Split into writes of at most 20 bytes: 20 + 20 + 5 = 45.
                Assert.Equal(new[] { 20, 20, 5 }, peripheral.Writes.Select(w => w.Length));
            }
        }
    }
}
