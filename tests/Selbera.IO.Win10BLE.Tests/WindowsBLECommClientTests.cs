/*
 * Checks WindowsBLECommClient, built from an address and UUID strings, against echo peripherals.
 * The tests cover exchanging and reopening after Close, and a second client on the same
 * peripheral. They also cover a failing connect out of range, and a version 3 station whose
 * characteristics sit in another service. The last test uses peripherals offering the ATC
 * communication service, which send a prompt when read.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

namespace Selbera.IO.Win10BLE.Tests
{
    public class WindowsBLECommClientTests
    {
        /// <summary>
        /// Prompt line that these peripherals notify whenever the client reads a characteristic.
        /// </summary>
        static readonly byte[] Prompt = Encoding.ASCII.GetBytes("CODE?\r\n");

        [Fact]
        public void ConnectsExchangesAndReconnectsAfterClose()
        {
            using (var radio = new TestRadio())
            {
                radio.Add(new EchoPeripheral(0x5A0001));
                var client = new WindowsBLECommClient(0x5A0001, TestRadio.Service.ToString(), TestRadio.Notify.ToString(), TestRadio.Write.ToString());
                client.Policy = TestRadio.Policy();
                var received = new List<byte[]>();
                client.DataReceived += (sender, data) => received.Add(data);

                Assert.True(client.Connect());
                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"))));
                client.ExetuteNonQuery(TestRadio.Command("ping\r\n"));
                Assert.Equal("PING\r\n", TestRadio.Text(client.ExecuteScalar()));
                // Two events, one per reply; nothing else arrived on connect.
                Assert.Equal(2, received.Count);

                client.Close();
                Assert.False(client.IsOpen);
                // Execute after Close opens the link again.
                Assert.Equal("AGAIN\r\n", TestRadio.Text(client.Execute(TestRadio.Command("again\r\n"))));
                Assert.True(client.IsOpen);

                var second = new WindowsBLECommClient(0x5A0001, TestRadio.Service.ToString(), TestRadio.Notify.ToString(), TestRadio.Write.ToString());
                // Even with a GATTTimeOut of 1, a second client connects to the peripheral the
                // first one holds.
                second.GATTTimeOut = 1;
                Assert.True(second.Connect());
                Assert.Equal("BOTH\r\n", TestRadio.Text(second.Execute(TestRadio.Command("both\r\n"), TestRadio.Policy())));
            }
        }

        [Fact]
        public void ConnectAnswersFalseOutOfRange()
        {
            var client = new WindowsBLECommClient(0x5A00FF, TestRadio.Service.ToString(), TestRadio.Notify.ToString());
            client.GATTTimeOut = 1;

            // With nothing in range, Connect returns false.
            Assert.False(client.Connect());
        }

        [Fact]
        public void AdvVersion3BindsTheCharacteristicsOfTheOtherService()
        {
            using (var radio = new TestRadio())
            {
                const string v3Service = "00001901-2E19-2023-0802-180000000000";
                var peripheral = new EchoPeripheral(0x5A0002);
                // The version 3 service comes first and has no characteristics. Notify and write
                // stay in TestRadio.Service.
                peripheral.Services.Insert(0, new KeyValuePair<Guid, Guid[]>(new Guid(v3Service), new Guid[0]));
                radio.Add(peripheral);
                // The last argument, 3, is the version; the client is expected to bind notify and
                // write from the other service.
                var client = new WindowsBLECommClient(0x5A0002, v3Service, TestRadio.Notify.ToString(), TestRadio.Write.ToString(), 3);

                Assert.True(client.Connect());
                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"), TestRadio.Policy())));
            }
        }

        [Fact]
        public void AtcDeviceOpensOnceItsPromptStops()
        {
            using (var radio = new TestRadio())
            {
                var atc = BLEUuids.ATC_COMMUNICATION_SERVICE;
                var once = radio.Add(new EchoPeripheral(0x5A0003, atc, TestRadio.Notify, TestRadio.Write));
                // Answers each read with the prompt a single time.
                once.Read = uuid => once.Notify(TestRadio.Notify, Prompt);
                var client = new WindowsBLECommClient(0x5A0003, atc.ToString(), TestRadio.Notify.ToString(), TestRadio.Write.ToString());

                // One prompt and then silence, so the connect completes and commands work.
                Assert.True(client.Connect());
                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"), TestRadio.Policy())));

                var keeps = radio.Add(new EchoPeripheral(0x5A0004, atc, TestRadio.Notify, TestRadio.Write));
                // Keeps prompting 20 times, 300 ms apart, about six seconds in all.
                keeps.Read = uuid => new Thread(() =>
                {
                    for (int i = 0; i < 20; i++)
                    {
                        keeps.Notify(TestRadio.Notify, Prompt);
                        Thread.Sleep(300);
                    }
                }).Start();
                var closed = new WindowsBLECommClient(0x5A0004, atc.ToString(), TestRadio.Notify.ToString(), TestRadio.Write.ToString());
                closed.GATTTimeOut = 1;

                // While the prompt keeps coming, ReConnect with a GATT timeout of 1 returns false.
                Assert.False(closed.ReConnect());
            }
        }
    }
}
