/*
 * Follows keep-alive advertisements for one watched connection. When the device id matches, it
 * records any new Bluetooth address on the connection, calls Touch and passes the advertised
 * signal strength to RssiChanged if a subscriber is set.
 */
using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.Transport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using System;
using System.Threading.Tasks;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.Handler
{
    class KeepAliveHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IConnection connectionToWatchFor;

        public KeepAliveHandler(IConnection connection)
        {
            connectionToWatchFor = connection;
        }

        public RssiValueDelegate RssiChanged { get; set; }

        public async Task HandleAsync(IAmaAdvertisement advertisement)
        {
            // Advertisements from other devices are ignored; after Supports, this id match is the
            // only filter.
            if (advertisement.DeviceId.Equals(connectionToWatchFor.DeviceId))
            {
                // Addresses are only added here, never removed, and this happens before Touch and
                // the RSSI report.
                if (!connectionToWatchFor.HasBluetoothAddress(advertisement.BluetoothAddress))
                {
                    connectionToWatchFor.AddBluetoothAddress(advertisement.BluetoothAddress);
                    Log.Info($"{connectionToWatchFor.DeviceId} BT Address changed to {advertisement.BluetoothAddress}");
                }
                connectionToWatchFor.Touch();
                RssiChanged?.Invoke(advertisement.Rssi);
            }
        }

        public bool Supports(IAmaAdvertisement advertisement)
        {
            // The cast needs an AmaAdvertisement; any other IAmaAdvertisement throws
            // InvalidCastException.
            return ((AmaAdvertisement)advertisement).IsKeepAliveAdvertisement();
        }
    }
}
