using NLog;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AmaUtils;
using TcpTransport.Connection;

namespace TcpTransport
{
    /// <summary>
    /// Listens on port 8888 on all interfaces and serves one client at a time. When a client
    /// leaves, it waits for the next one.
    /// </summary>
    public class TcpServer
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private bool stopped;
        private TcpListener listener;
        private TcpClient tcpClient;
        private Socket client;

        public EventHandler<TcpEventArgs> OnDataReceived;

        /// <summary>
        /// Being async void, Start returns to its caller at the first await and cannot be awaited.
        /// </summary>
        public async void Start()
        {
            Log.Debug("Starting...");
            // Stop makes a waiting accept or receive throw; that ends the server, not the process.
            try
            {
            await Task.Run(() =>
            {
                listener = new TcpListener(IPAddress.Any, 8888);
                listener.Start();

                Log.Debug("Waiting for a client to connect...");
                client = listener.AcceptSocket();

                while (!stopped)
                {
                    try
                    {
                        Log.Debug("Waiting for a client to send data...");
                        // One Receive may return part of a message or several messages. Each chunk
                        // is passed on exactly as received.
                        byte[] buffer = new byte[1024];
                        int bytesReceived = client.Receive(buffer);
                        // Zero bytes means the client closed the connection.
                        if (bytesReceived == 0)
                        {
                            Log.Debug("Client disconnected, waiting for a new one...");
                            client.Close();
                            client = listener.AcceptSocket();
                            continue;
                        }
                        byte[] data = buffer.SubArray(0, bytesReceived);
                        Log.Debug(
                            $"Received data: {data.ToHex()} with length {bytesReceived}");

                        // The handler runs on the receive thread, so the next Receive waits for it
                        // to finish.
                        OnDataReceived.Invoke(this, new TcpEventArgs(data));
                    }
                    // A thread abort (the runtime ending the process) ends the worker as well.
                    catch (Exception e) when (!stopped && !(e is ThreadAbortException))
                    {
                        // Any other failure drops the client and waits for a new one. After Stop,
                        // the exception passes to the outer catch instead.
                        Log.Error(e, $"Restarting because of {e.GetType()}");
                        client.Close();
                        client = listener.AcceptSocket();
                    }
                }

                client.Close();
                listener.Stop();

                Log.Debug("Stopped.");
            });
            }
            catch (Exception e) when (stopped)
            {
                Log.Debug($"Stopped while waiting for a client: {e.Message}");
            }
        }

        public void Stop()
        {
            Log.Debug("Stopping...");
            // Set before closing the sockets, so the exceptions that closing causes are treated as
            // a stop.
            stopped = true;
            listener?.Stop();
            client?.Close();
        }

        public void Send(byte[] rawData)
        {
            Log.Trace("Sending " + rawData.ToHex());
            // Always sends to the current client, which after a reconnect is the newest one.
            client.Send(rawData);
        }
    }
}
