/*
 * Turns pairing advertisements into pairing requests. Each one is logged, and if PairingRequested
 * is set, it receives a fresh HciConnection holding the advertised device id and Bluetooth
 * address, and the call is awaited.
 */
using NLog;
using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.DongleTransport.Connection;
using IXNOLIO.AMA.Transport.Advertisements;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DongleTransport.Handler
{
    /// <summary>
    /// Handler for pairing advertisements. 
    /// </summary>
    class PairingHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public PairingRequestedDelegate PairingRequested { get; set; }

        public bool Supports(IAmaAdvertisement advertisement)
        {
            return ((AmaAdvertisement)advertisement).IsPairingAdvertisement();
        }

        public async Task HandleAsync(IAmaAdvertisement advertisement)
        {
            Log.Info($"Pairing request received from [{advertisement.DeviceId}]");
            // Without a subscriber the advertisement is only logged and then dropped.
            if (PairingRequested != null)
            {
                // A new connection is built for each advertisement and is not added to any session
                // cache here, unlike ScanHandler's unknown-device path.
                var connection = new HciConnection
                {
                    DeviceId = advertisement.DeviceId
                };
                connection.AddBluetoothAddress(advertisement.BluetoothAddress);
                await PairingRequested(connection);
            }
        }
    }
}
