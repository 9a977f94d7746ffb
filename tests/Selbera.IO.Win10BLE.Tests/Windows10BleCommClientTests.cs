/*
 * Checks Windows10BleCommClient, which holds its own settings and connects itself. The tests cover
 * the handshake it writes on connect, request and reply through an echo peripheral, reconnection
 * when the peripheral returns or after Close, and binding of other GATT characteristics. Client
 * builds settings that name the default service, notify and write characteristics for one address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selbera.IO.BLECommon;
using Xunit;

namespace Selbera.IO.Win10BLE.Tests
{
    public class Windows10BleCommClientTests
    {
        static Windows10BleCommClient Client(ulong address)
        {
            return new Windows10BleCommClient(new BLECommSettings(address, TestRadio.Service.ToString(), TestRadio.Notify.ToString(), TestRadio.Write.ToString()));
        }

        [Fact]
        public void ConnectsWithTheHandshakeAndExchanges()
        {
            using (var radio = new TestRadio())
            {
                var peripheral = radio.Add(new EchoPeripheral(0x4A0001));
                var client = Client(0x4A0001);
                client.Policy = TestRadio.Policy();
                var received = new List<byte[]>();
                client.DataReceived += (sender, data) => received.Add(data);

                // Connecting writes exactly one handshake line before any command.
                Assert.True(client.Connect());
                Assert.Equal("@BGLib0\r\n", Encoding.ASCII.GetString(peripheral.Writes.Single()));

                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"))));
                client.ExetuteNonQuery(TestRadio.Command("ping\r\n"));
                Assert.Equal("PING\r\n", TestRadio.Text(client.ExecuteScalar()));
                // Three replies: hello, ping, and the echo of the handshake line, which ends in
                // \r\n like any command.
                Assert.Equal(3, received.Count);

                client.Close();
                Assert.False(client.IsOpen);
            }
        }

        [Fact]
        public void ReconnectsOnDemandOnceThePeripheralIsBack()
        {
            using (var radio = new TestRadio())
            {
                var peripheral = radio.Add(new EchoPeripheral(0x4A0002));
                var client = Client(0x4A0002);
                client.Policy = TestRadio.Policy();
                Assert.True(client.Connect());

                // Leaves range while the client still counts as connected.
                peripheral.LeaveRange();
                var away = client.Execute(TestRadio.Command("hello\r\n"));
                // The failed request returns neither data nor the command it was given.
                Assert.Null(away.Data);
                Assert.Null(away.Command);

                peripheral.ComeInRange();
                // Back in range, the next Execute reconnects without a Connect call.
                Assert.Equal("HELLO\r\n", TestRadio.Text(client.Execute(TestRadio.Command("hello\r\n"))));

                client.Close();
                // Close does not stop Execute: it opens the link again and leaves the client open.
                Assert.Equal("AGAIN\r\n", TestRadio.Text(client.Execute(TestRadio.Command("again\r\n"))));
                Assert.True(client.IsOpen);
            }
        }

        [Fact]
        public void ConnectAnswersFalseOutOfRange()
        {
            // No radio is set up, so nothing is in range at this address.
            Assert.False(new Windows10BleCommClient(0x4A00FF, TestRadio.Service.ToString(), TestRadio.Notify.ToString()).Connect());
        }

        [Fact]
        public void ConnectWithUnparsedUuidsOpensTheLinkWithoutWriting()
        {
            using (var radio = new TestRadio())
            {
                var peripheral = radio.Add(new EchoPeripheral(0x4A0004));
                // "notify" is no UUID. Connect still succeeds but writes no handshake, and no
                // notify can be opened.
                var client = new Windows10BleCommClient(0x4A0004, TestRadio.Service.ToString(), "notify");

                Assert.True(client.Connect());
                Assert.Empty(peripheral.Writes);
                Assert.False(client.OpenNotify(TestRadio.Notify));
            }
        }

        [Fact]
        public void BrowsesGattAndBindsOtherCharacteristics()
        {
            using (var radio = new TestRadio())
            {
                var peripheral = radio.Add(new EchoPeripheral(0x4A0003));
                var other = Guid.NewGuid();
                var otherNotify = Guid.NewGuid();
                // A second service with its own notify characteristic and the same write UUID as
                // the default service.
                peripheral.AddService(other, otherNotify, TestRadio.Write);
                var client = Client(0x4A0003);
                Assert.True(client.Connect());

                Assert.Equal(new[] { TestRadio.Service, other }, client.GetServices().Select(s => s.Uuid));
                Assert.Equal(new[] { otherNotify, TestRadio.Write }, client.GetCharacteristics(new BLEGattService { Uuid = other }).Select(c => c.Uuid));
                Assert.True(client.OpenNotify(TestRadio.Notify));

                // Rebinds to the other service's notify and write characteristics; the client
                // passes itself as the first argument.
                Assert.True(client.SetCurrentCharacteristic(client, otherNotify, other, TestRadio.Write));
                Assert.True(client.OpenNotify(otherNotify));
                // After rebinding, the default notify characteristic can no longer be opened by
                // this client.
                Assert.False(client.OpenNotify(TestRadio.Notify));
                // Drops what the buffer already holds, such as the handshake echo, so Available
                // counts only the next notification.
                client.ClearAllBuffer();
                peripheral.Notify(otherNotify, Encoding.ASCII.GetBytes("ok"));
                // Only the two bytes of "ok".
                Assert.Equal(2, client.Available);
            }
        }
    }
}
