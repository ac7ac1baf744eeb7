using System.Threading.Tasks;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using IXNOLIO.AMA.NativeTransport.Connection;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Handler
{
    /// <inheritdoc />
    public class PairingHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets invoked after processing a matching Advertisement.
        /// <see cref="Advertisements.PairingAdvertisement"/> and <see cref="Connection.BleConnection.DeviceId"/>
        /// </summary>
        public PairingRequestedDelegate PairingRequested { get; set; }

        /// <summary>
        /// Filters <see cref="PairingAdvertisement"/> packets and builds up a <see cref="IConnection"/>.
        /// The connection is then passed to the call-back delegate <see cref="PairingRequested"/>.
        /// </summary>
        /// <param name="advertisement">Advertisement to inspect</param>
        public async Task HandleAsync(AmaAdvertisement advertisement)
        {
            Log.Info($"Pairing request received from '{advertisement.DeviceId}'");

            // Without a subscriber the request is only logged; no connection is built.
            if (PairingRequested != null)
            {
                // Each pairing advertisement creates a new connection, so repeated advertisements
                // from one device yield one callback each.
                var connection = new BleConnection { DeviceId = advertisement.DeviceId };
                connection.AddBluetoothAddress(advertisement.BluetoothAddress);
                await PairingRequested(connection);
            }
        }

        /// <summary>
        /// Supports matching the Advertisement type <see cref="PairingAdvertisement"/>,
        /// the <see cref="AmaAdvertisement.DeviceId"/> property is not used to filter this Advertisement type.
        /// </summary>
        public bool Supports(AmaAdvertisement advertisement)
        {
            // Any pairing advertisement is accepted whatever its DeviceId; filtering is left to
            // the PairingRequested subscriber.
            return advertisement is PairingAdvertisement;
        }

    }
}
