// Part of the stand-in for the smartphone (see Program.cs).
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AMAP;

namespace Phone
{
    /// <summary>
    /// The phone's side of the TCP transport: connects, asks to pair with "pairme" and then
    /// carries AMAP packets both ways.
    /// </summary>
    public class TcpLink : IAmapTransport, IDisposable
    {
        private readonly NetworkStream stream;

        public TcpLink(int port)
        {
            stream = new TcpClient("127.0.0.1", port).GetStream();
        }

        public AmapDelegates.RawDataDelegate DataDelegate { get; set; }

        /// <summary>
        /// Starts reading and asks the service to pair.
        /// </summary>
        public void Start()
        {
            new Thread(ReadLoop) { IsBackground = true }.Start();
            stream.Write(Encoding.ASCII.GetBytes("pairme"), 0, 6);
        }

        public Task SendAsync(byte[] rawData)
        {
            lock (stream)
            {
                stream.Write(rawData, 0, rawData.Length);
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            stream.Close();
        }

        private void ReadLoop()
        {
            var buffer = new byte[1024];
            int read;
            try
            {
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    DataDelegate?.Invoke(buffer.Take(read).ToArray());
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException)
            {
                // The link was closed.
            }

            Console.WriteLine("connection closed");
        }
    }
}
