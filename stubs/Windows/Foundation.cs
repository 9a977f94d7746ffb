// Stand-in for the Windows Runtime API (Windows.Foundation, Windows.Storage.Streams,
// Windows.Security.Cryptography): only the members the library calls. Not the Windows code.

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = (byte[])bytes.Clone();
        }
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer(value);
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}
