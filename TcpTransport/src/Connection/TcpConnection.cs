using System;
using System.Threading.Tasks;
using IXNOLIO.AMA.Transport;
using IXNOLIO.AMA.Transport.Connection;
using AMAP;
using AmaUtils;
using NLog;

namespace TcpTransport.Connection
{
    /// <summary>
    /// Presents the single TcpServer client as an AMAP connection. The connection-management
    /// members only log and report success.
    /// </summary>
    internal class TcpConnection : IConnection, IAmapTransport
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private TcpServer tcpServer;

        public TcpConnection(TcpServer tcpServer)
        {
            this.tcpServer = tcpServer;
            // Subscribes at construction. DisconnectAsync and Dispose both unsubscribe, after
            // which no received data reaches DataDelegate.
            this.tcpServer.OnDataReceived += OnDataReceived;
        }

        public async Task SendAsync(byte[] rawData)
        {
            await Task.Run(() =>
            {
                // Moves the blocking socket send off the caller's thread.
                tcpServer.Send(rawData);
            });
        }

        public AmapDelegates.RawDataDelegate DataDelegate { get; set; }
        public TransportDelegates.ConnectionLostDelegate ConnectionLost { get; set; }
        public TransportDelegates.ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }

        public string DeviceId { get; set; }
        public bool Reconnecting { get; }
        public DateTime LastActivity { get; set; }

        public string SystemDeviceId
        {
            // Same value as DeviceId.
            get { return DeviceId; }
        }

        public async Task<bool> DisconnectAsync()
        {
            Log.Debug("DisconnectAsync has been called.");
            tcpServer.OnDataReceived -= OnDataReceived;
            return true;
        }

        public void Dispose()
        {
            Log.Debug("Dispose has been called.");
            tcpServer.OnDataReceived -= OnDataReceived;
        }

        public async Task<bool> ConnectAsync()
        {
            Log.Debug("ConnectAsync has been called.");
            return true;
        }

        public bool HasBluetoothAddress(ulong address)
        {
            Log.Debug("HasBluetoothAddress has been called.");
            // Answers true for every address, so any Bluetooth address matches this connection.
            return true;
        }

        public void AddBluetoothAddress(ulong address)
        {
            Log.Debug("AddBluetoothAddress has been called.");
        }

        public void Touch()
        {
            Log.Debug("Touch has been called.");
        }

        public async Task UpdateBleObjects(object deviceWrapper)
        {
            Log.Debug("UpdateBleObjects has been called.");
        }

        private void OnDataReceived(object sender, TcpEventArgs args)
        {
            Log.Debug("Received data: " + args.Data.ToHex());
            // DataDelegate must be set before the first data arrives, since received bytes reach
            // the AMAP layer only through it.
            DataDelegate.Invoke(args.Data);
        }
    }
}
