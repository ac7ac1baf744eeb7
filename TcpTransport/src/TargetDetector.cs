using System;
using System.Globalization;
using IXNOLIO.AMA.Transport;
using NLog;
using TcpTransport.Connection;

namespace TcpTransport
{
    public class TargetDetector : ITargetDetector
    {
        private static Logger Log = LogManager.GetCurrentClassLogger();

        private TcpServer server;

        public TransportDelegates.AmaServiceProviderDetectedDelegate ServiceProviderDetected { get; set; }
        public TransportDelegates.PairingRequestedDelegate PairingRequested { get; set; }

        public void Start()
        {
            Log.Debug("Starting...");
            server = new TcpServer();
            server.OnDataReceived += OnDataReceived;
            server.Start();
            Log.Debug("Started.");
        }

        public void Stop()
        {
            Log.Debug("Stopping...");
            server.Stop();
            Log.Debug("Stopped.");
        }

        public void Restart()
        {
            Log.Debug("Restarting...");
            // Stop runs first because Start replaces the field with a new server.
            Stop();
            Start();
        }

        public void MakeVisible()
        {
            throw new NotSupportedException("This method is currently not supported for TCP usage!");
        }

        public void MakeInvisible()
        {
            throw new NotSupportedException("This method is currently not supported for TCP usage!");
        }

        private void OnDataReceived(object sender, TcpEventArgs args)
        {
            // Bytes above 0x7F decode to '?', so only the ASCII part of a payload can match.
            string text = System.Text.Encoding.ASCII.GetString(args.Data);
            // The keyword may sit anywhere in the payload and in any case, so "PAIRME" or
            // "xpairmex" also triggers pairing. Other data is ignored.
            if (ContainsIgnoreCase(text, "pairme"))
            {
                // Each matching payload creates a new connection on the shared server.
                TcpConnection connection = new TcpConnection(server)
                {
                    DeviceId = "1234567890abcd"
                };
                PairingRequested(connection);
            }
        }

        private bool ContainsIgnoreCase(string text, string wordToSearch)
        {
            // The fixed culture keeps matching independent of the machine's culture.
            return new CultureInfo("en-US").CompareInfo.IndexOf(text, wordToSearch, CompareOptions.IgnoreCase) >= 0;
        }
    }
}
