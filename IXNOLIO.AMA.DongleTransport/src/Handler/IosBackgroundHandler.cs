using IXNOLIO.AMA.DongleTransport.Advertisements;
using IXNOLIO.AMA.Transport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.Handler
{
    /// <summary>
    /// Manages iOS background advertisements. In case the advertisement contains overflow data, that we need for 
    /// future advertisements to recognize (A10: iHand2, 0x08), we actively stop looking for advertisements.
    /// </summary>
    class IosBackgroundHandler : IAdvertisementHandler
    {
        /// <summary>
        /// true asks for active scanning and false asks for the scan to stop.
        /// </summary>
        public delegate void IosAdvertisementChanged(bool background);

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Only overflow data that starts with this prefix (case ignored) is stored for later
        /// matching.
        /// </summary>
        private const string IOS_OVERFLOW_AREA = "FF4C0001";
        /// <summary>
        /// If no matching advertisement arrives for 4 seconds after the last activity, active
        /// scanning restarts.
        /// </summary>
        private static readonly TimeSpan ValidFor = TimeSpan.FromSeconds(Options.TIMEOUT_IOS_BACKGROUND);
        private readonly IConnection connectionToWatchFor;
        private readonly List<string> overflowDataToWatchFor = new List<string>();

        public IosBackgroundHandler(IConnection connection)
        {
            connectionToWatchFor = connection;
        }

        public RssiValueDelegate RssiChanged { get; set; }
        public ConnectionLostDelegate ConnectionLost { get; set; }
        public ConnectionReEstablishedDelegate ConnectionReEstablished { get; set; }
        public IosAdvertisementChanged AdvertismentChanged { get; set; }

        public async Task HandleAsync(IAmaAdvertisement advertisement)
        {
            ulong btAddress = advertisement.BluetoothAddress;
            // This cast throws on any IAmaAdvertisement that is not an AmaAdvertisement.
            string overflowData = ((AmaAdvertisement)advertisement).OverflowData;
            // Overflow data learned earlier picks out the watched device even after its address
            // has changed.
            if (overflowDataToWatchFor.Contains(overflowData, StringComparer.OrdinalIgnoreCase))
            {
                //Second Background-Advertisement, single advertisement mode: found with overflowdata, inform app of new rssi
                //Overflowdata knows device id, but for efficiency reasons this connection here was formally searched for. This should not result in NPE
                Log.Trace($"Overflowdata matches => this is my device, will invoke {RssiChanged} to inform of new rssi value '{advertisement.Rssi}'");
                connectionToWatchFor.Touch(); //Touch due to active scan for single iOS-advertisement, which is therefore not triggering sessionProxy

                RssiChanged?.Invoke(advertisement.Rssi);
                if (!connectionToWatchFor.HasBluetoothAddress(btAddress))
                {
                    Log.Debug($"Paired device signaled new BT address (iOS Background): {btAddress:x}");
                    //Clear watchlist:
                    overflowDataToWatchFor.Clear();
                    //Store the new BT address => go back to active loop
                    connectionToWatchFor.AddBluetoothAddress(btAddress);
                    AdvertismentChanged?.Invoke(false);
                }

            }
            else if (connectionToWatchFor.HasBluetoothAddress(btAddress))
            {
                Log.Trace($"BT-address matches => this is my device will, invoke {RssiChanged} to inform of new rssi value '{advertisement.Rssi}'");
                connectionToWatchFor.Touch();
                RssiChanged?.Invoke(advertisement.Rssi);

                // Each matching advertisement adds its overflow data again, so the list can hold
                // duplicates.
                if (overflowData != null && overflowData.StartsWith(IOS_OVERFLOW_AREA, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Trace($"Adding OverflowData '{overflowData}' for device [{connectionToWatchFor.DeviceId}].");
                    overflowDataToWatchFor.Add(overflowData);
                    AdvertismentChanged?.Invoke(false);
                }
                // With nothing to watch for, only the address identifies the device, so active
                // scanning is requested.
                if (!overflowDataToWatchFor.Any()) //=> single advertisement mode
                {
                    Log.Debug("No overflow data to watch for, starting active scan...");
                    AdvertismentChanged?.Invoke(true);
                }
            }
            //BT-Address timed out:
            else if (connectionToWatchFor.LastActivity.Add(ValidFor) < DateTime.Now)
            {
                Log.Debug("BT-address timed out, starting active scan...");
                AdvertismentChanged?.Invoke(true);
            }
        }

        public bool Supports(IAmaAdvertisement advertisement)
        {
            return ((AmaAdvertisement)advertisement).IsIosBackgroundAdvertisement();
        }



    }
}
