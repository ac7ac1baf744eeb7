using System.IO;
using System.IO.Pipes;

namespace AmaUtils
{
    public static class StreamUtils
    {
        /// <summary>
        /// Reads one whole message from a pipe in message mode, or any other stream to its end.
        /// </summary>
        public static byte[] ReadStreamCompleteAsbytes(Stream stream)
        {
            var buffer = new byte[4096];
            using (var result = new MemoryStream())
            {
                int read;
                do
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                    result.Write(buffer, 0, read);
                }
                while (read > 0 && !(stream is PipeStream pipe && pipe.ReadMode == PipeTransmissionMode.Message && pipe.IsMessageComplete));

                return result.ToArray();
            }
        }
    }
}
