using System.IO.Pipes;
using AmaUtils;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    /// <summary>
    /// Wraps the <see cref="NamedPipeServerStream"/> into a <see cref="IPipeStreamWrapper"/>
    /// </summary>
    internal class PipeStreamWrapper : IPipeStreamWrapper
    {
        /// <summary>
        /// Owned by PipeServerInstance, which disposes it after the callback; this wrapper does not
        /// dispose it.
        /// </summary>
        private readonly NamedPipeServerStream wrappedStream;

        public PipeStreamWrapper(NamedPipeServerStream wrappedStream)
        {
            this.wrappedStream = wrappedStream;
        }

        /// <summary>
        /// Will read all the stream content as byte-array
        /// </summary>
        /// <returns>the stream as byte-array</returns>
        public byte[] ReadAll()
        {
            // In message mode the read covers what the client sent; the exact end point depends on
            // StreamUtils.
            return StreamUtils.ReadStreamCompleteAsbytes(wrappedStream);
        }

        /// <summary>
        /// Writes the byte-array message to the stream
        /// </summary>
        /// <param name="data">the message to send</param>
        public void Write(byte[] data)
        {
            // Writes the whole array as one message; a null array throws.
            wrappedStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Gets the username of the client connecting to the pipe
        /// </summary>
        /// <returns>the username</returns>
        public string GetClientUserName()
        {
            // Works only after the client has sent data; before the first read it throws.
            return wrappedStream.GetImpersonationUserName();
        }
    }
}
