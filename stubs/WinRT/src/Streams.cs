// Stand-in for the Windows Runtime byte buffers (Windows.Storage.Streams, Windows.Security.Cryptography)
// and the System.Runtime.InteropServices.WindowsRuntime buffer helpers; only the members this product calls.
using System;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A block of bytes passed to and from the stack.
    /// </summary>
    public interface IBuffer
    {
    }

    internal class Buffer : IBuffer
    {
        internal Buffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        internal byte[] Bytes { get; }
    }

    /// <summary>
    /// Collects bytes into a new buffer.
    /// </summary>
    public sealed class DataWriter
    {
        private byte[] bytes = new byte[0];

        public void WriteBytes(byte[] value)
        {
            var joined = new byte[bytes.Length + value.Length];
            System.Buffer.BlockCopy(bytes, 0, joined, 0, bytes.Length);
            System.Buffer.BlockCopy(value, 0, joined, bytes.Length, value.Length);
            bytes = joined;
        }

        /// <summary>
        /// Hands the written bytes over as a buffer and starts empty again.
        /// </summary>
        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(bytes);
            bytes = new byte[0];
            return buffer;
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer == null ? null : (byte[])((Windows.Storage.Streams.Buffer)buffer).Bytes.Clone();
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// Wraps the array without copying it.
        /// </summary>
        public static IBuffer AsBuffer(this byte[] source)
        {
            return new global::Windows.Storage.Streams.Buffer(source);
        }

        public static byte[] ToArray(this IBuffer source)
        {
            return (byte[])((global::Windows.Storage.Streams.Buffer)source).Bytes.Clone();
        }
    }
}
