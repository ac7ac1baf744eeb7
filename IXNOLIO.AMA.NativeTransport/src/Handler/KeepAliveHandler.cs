using System;
using System.Threading.Tasks;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Handler
{
    /// <inheritdoc />
    public class KeepAliveHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConnection connectionToWatchFor;

        /// <inheritdoc />
        public RssiValueDelegate RssiChanged { get; set; }

        public KeepAliveHandler(IConnection connection)
        {
            connectionToWatchFor = connection;
        }

        /// <summary>
        /// Filters matching advertisements from the paired device and invokes the RSSI delegate.
        /// 
        /// <para>
        /// In case the BT address of the paired device differs from the 
        /// BT address used by the paired device the internal storage is updated
        /// </para>
        /// </summary>
        /// <param name="advertisement">Advertisement to handle</param>
        public async Task HandleAsync(AmaAdvertisement advertisement)
        {
            // Repeats the DeviceId filter from Supports, so a direct call with another device's
            // advertisement does nothing.
            if (advertisement.DeviceId.Equals(connectionToWatchFor.DeviceId))
            {
                // Addresses are added, never replaced, so the connection keeps every address the
                // device has used.
                if (!connectionToWatchFor.HasBluetoothAddress(advertisement.BluetoothAddress))
                {
                    connectionToWatchFor.AddBluetoothAddress(advertisement.BluetoothAddress);
                    Log.Info($"{connectionToWatchFor.DeviceId} BT Address changed to {advertisement.BluetoothAddress:x}");
                }

                // Touch happens after any address update, so the new address is already stored
                // when activity is refreshed.
                connectionToWatchFor.Touch();
                RssiChanged?.Invoke(advertisement.Rssi);
            }
        }

        /// <summary>
        /// Supports matching the Advertisement type <see cref="KeepAliveAdvertisement"/>
        /// and the reported DeviceId.
        /// </summary>
        public bool Supports(AmaAdvertisement advertisement)
        {
            // Uses == on DeviceId while HandleAsync uses Equals; for string IDs both compare by
            // value.
            return advertisement is KeepAliveAdvertisement && connectionToWatchFor.DeviceId == advertisement.DeviceId;
        }
    }
}
