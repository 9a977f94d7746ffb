/*
 * Checks two helpers with no radio: the byte buffer's read and write order, and the wrapper that
 * waits on an async function for a limited time.
 */
using System.Threading.Tasks;
using Selbera.IO.BLECommon;
using Xunit;

namespace Selbera.IO.Win10BLE.Tests
{
    public class BLECommonTests
    {
        [Fact]
        public void DataBufferReadsAtMostCountAndKeepsTheRest()
        {
            var buffer = new DataBuffer<byte>(8);
            byte[] data;
            // Reading an empty buffer leaves data null, not an empty array.
            buffer.Read(out data);
            Assert.Null(data);
            Assert.True(buffer.IsEmpty());

            buffer.Write(new byte[] { 1, 2, 3 });
            buffer.Write(new byte[] { 4, 5 });
            // The two writes are read as one stream: a count of 2 takes 1 and 2 from the first
            // write, leaving 3 of the five bytes.
            buffer.Read(out data, 2);
            Assert.Equal(new byte[] { 1, 2 }, data);
            Assert.Equal(3, buffer.Available);

            buffer.Read(out data);
            Assert.Equal(new byte[] { 3, 4, 5 }, data);
            Assert.True(buffer.IsEmpty());
        }

        [Fact]
        public void AsyncToSyncReturnsTheResultOrDefaultWhenTimeRunsOut()
        {
            Assert.Equal(42, AsyncToSyncHelper.AsyncToSync(async (int x) => { await Task.Delay(10); return x * 2; }, 21, 2000));
            // The 2000 ms delay outlasts the limit of 100, so the wrapper stops waiting and
            // returns default(int), which is 0.
            Assert.Equal(0, AsyncToSyncHelper.AsyncToSync(async (int x) => { await Task.Delay(2000); return x; }, 21, 100));
        }
    }
}
