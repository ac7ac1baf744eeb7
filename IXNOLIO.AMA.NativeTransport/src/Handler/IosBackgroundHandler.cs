using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Handler
{
    /// <inheritdoc />
    public class IosBackgroundHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The time the BT-Address is considered valid
        /// </summary>
        private static readonly TimeSpan ValidFor = TimeSpan.FromSeconds(Options.TIMEOUT_IOS_BACKGROUND);

        /// <summary>
        /// Signaling the change of Advertisement behaviour of a paired device, requesting
        /// the device to resume activer scanning if <paramref name="background"/> is false.
        /// </summary>
        /// <param name="background">Expected device behaviour</param>
        public delegate void IosAdvertisementChanged(bool background);

        private readonly IConnection connectionToWatchFor;

        private readonly List<string> overflowDataToWatchFor = new List<string>();
        private readonly bool debugAddressChange;

        /// <summary>
        /// Prefix in hex text form; comparisons are case-insensitive, so "ff4c0001..." matches too.
        /// </summary>
        private const string IOS_OVERFLOW_AREA = "FF4C0001";

        /// <inheritdoc />
        public RssiValueDelegate RssiChanged { get; set; }


        /// <summary>
        /// Signals the device type changes of a paired device.
        /// <see cref="IosAdvertisementChanged"/>
        /// </summary>
        public IosAdvertisementChanged AdvertismentChanged { get; set; }

        /// <summary>
        /// Used to filter advertisements from a device that is paired and communicates with the phone.
        /// </summary>
        /// <param name="connection">Connection to listen for.</param>
        public IosBackgroundHandler(IConnection connection)
        {
            connectionToWatchFor = connection;
            // A missing setting yields null, which Convert.ToBoolean turns into false; a
            // non-boolean string throws here in the constructor.
            debugAddressChange = Convert.ToBoolean(ConfigurationManager.AppSettings["debugAddressChange"]);
        }

        /// <summary>
        /// Matches the overflow data of the advertisement against the overflow data recorded for the paired device.
        /// On a match a new BT-Address is stored. Advertisements from a known BT-Address record their overflow data,
        /// otherwise active scanning is requested once the address was not seen for <see cref="ValidFor" />.
        /// </summary>
        /// <param name="advertisement">Advertisement to handle</param>
        public async Task HandleAsync(AmaAdvertisement advertisement)
        {
            // Advertisement is cast without a check; HandleAsync assumes Supports returned true,
            // so only IosBackgroundAdvertisement instances arrive here.
            var bluetoothAddress = advertisement.BluetoothAddress;
            var overflowData = ((IosBackgroundAdvertisement) advertisement).OverflowData;

            //if overflow data matches, try to connect to store BT-Address
            if (overflowDataToWatchFor.Contains(overflowData, StringComparer.OrdinalIgnoreCase))
            {
                connectionToWatchFor.Touch();

                // An address already stored only refreshes activity and RSSI; the address change
                // is signaled once per new address.
                if (!connectionToWatchFor.HasBluetoothAddress(bluetoothAddress))
                {
                    Log.Debug($"Paired device signaled new BT address (iOS Background): {bluetoothAddress:x}");
                    // Clearing the recorded overflow data means the next advertisement from the
                    // new address starts a fresh recording, and an empty list later triggers the
                    // active-scan request.
                    overflowDataToWatchFor.Clear();
                    connectionToWatchFor.AddBluetoothAddress(bluetoothAddress);
                    AdvertismentChanged?.Invoke(false);
                }

                RssiChanged?.Invoke(advertisement.Rssi);
                return;
            }

            //if address matches the paired device, touch timeout value, run passive scanning, else switch to active scanning
            if (!debugAddressChange && connectionToWatchFor.HasBluetoothAddress(bluetoothAddress))
            {
                //the device seems to be present, extend the valid timeout for the address by touching it
                connectionToWatchFor.Touch();

                RssiChanged?.Invoke(advertisement.Rssi);
                
                //we would need to switch back to active mode
                if (overflowDataToWatchFor.Count == 0)
                {
                    Log.Trace("BT-address timed out, starting active scan...");
                    AdvertismentChanged?.Invoke(true);
                }

                //only watch for data starting with 0xFF4C0001, the 3rd byte varies with background mode flags
                if (overflowData != null && overflowData.StartsWith(IOS_OVERFLOW_AREA, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Debug($"Adding OverflowData '{overflowData}' for device [{connectionToWatchFor.DeviceId}].");
                    // The same value can be added more than once; duplicates only lengthen the
                    // list, since matching uses Contains.
                    overflowDataToWatchFor.Add(overflowData);
                    // Invoked after every added entry, so a single advertisement can raise true
                    // and then false in turn.
                    AdvertismentChanged?.Invoke(false);
                }

                return;
            }

            // Example: last activity 10:00:00 plus 4 s gives 10:00:04; an advertisement handled at
            // 10:00:05 counts as expired.
            var expired = (connectionToWatchFor.LastActivity.Add(ValidFor) < DateTime.Now);

            if(expired)
            {
                //the BT address timed out
                Log.Trace("BT-address timed out, starting active scan...");
                AdvertismentChanged?.Invoke(true);
            }
        }

        /// <inheritdoc />
        public bool Supports(AmaAdvertisement advertisement)
        {
            // A null connection makes the handler refuse everything, so HandleAsync never
            // dereferences it.
            return advertisement is IosBackgroundAdvertisement && connectionToWatchFor != null;
        }
    }
}
