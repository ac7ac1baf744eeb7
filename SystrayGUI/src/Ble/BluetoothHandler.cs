/*
 * Pairs a Windows Bluetooth LE device through custom pairing. GetDeviceInfoAsync looks a device up
 * by id and caches its DeviceInformation, which GetDeviceName, IsPaired and PairAsync then read,
 * so PairAsync needs an earlier successful lookup. Both async methods hold a one-slot semaphore,
 * so a lookup and a pairing never run at the same time. While pairing, Windows raises
 * PairingRequested. HandleRequest accepts confirm-only requests at once and accepts PIN-match
 * requests only when the caller's pinCallback returns true.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using NLog;

namespace SystrayGUI.Ble
{
    class BluetoothHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private DeviceInformation deviceToPairInformation;

        private readonly Func<string, bool> pinCallback;

        /// <summary>
        /// Allows one holder at a time and serializes GetDeviceInfoAsync and PairAsync.
        /// GetDeviceName and IsPaired read the cached field without taking it.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public BluetoothHandler(Func<string, bool> pinCallback)
        {
            this.pinCallback = pinCallback;
        }

        public async Task<bool> GetDeviceInfoAsync(string deviceId)
        {
            await semaphore.WaitAsync();
            try
            {
                BluetoothLEDevice device = await BluetoothLEDevice.FromIdAsync(deviceId);
                // If anything before this assignment throws, the catch below returns false and the
                // field keeps whatever an earlier lookup stored.
                deviceToPairInformation = device.DeviceInformation;

                Log.Debug("Did " + (device.DeviceInformation is null ? "not " : "") + "find DeviceInformation for device '" + deviceId + "'.");

                return deviceToPairInformation != null;
            }
            catch (Exception)
            {
                Log.Warn("Could not get DeviceInformation for device '" + deviceId + "'.");
                return false;
            }
            finally
            {
                semaphore.Release();
            }
        }

        public string GetDeviceName()
        {
            // Gives an empty string, not null, when no device has been looked up or it has no
            // name.
            return deviceToPairInformation?.Name ?? "";
        }

        public bool IsPaired()
        {
            return deviceToPairInformation?.Pairing?.IsPaired ?? false;
        }

        public async Task<bool> PairAsync()
        {
            await semaphore.WaitAsync();
            try
            {
                DeviceInformationCustomPairing customPairing = deviceToPairInformation.Pairing.Custom;
                customPairing.PairingRequested += HandleRequest;
                // Offers exactly the kinds HandleRequest answers.
                DevicePairingResult result = await customPairing.PairAsync(DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ConfirmPinMatch);
                return result.Status == DevicePairingResultStatus.Paired;
            }
            finally
            {
                semaphore.Release();
            }
        }

        private void HandleRequest(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            Log.Debug($"PairingKind is {args.PairingKind}");
            switch (args.PairingKind)
            {
                case DevicePairingKinds.ConfirmOnly:
                    args.Accept();
                    break;
                case DevicePairingKinds.ConfirmPinMatch:
                    // The deferral holds the request open while the synchronous callback decides.
                    // Complete is called on both branches, and when the callback returns false
                    // Accept is never called, so the PIN is not confirmed.
                    Windows.Foundation.Deferral deferPinRequest = args.GetDeferral();
                    if (pinCallback.Invoke(args.Pin))
                    {
                        args.Accept();
                    }
                    deferPinRequest.Complete();
                    break;
                // Other pairing kinds are neither accepted nor rejected here, only logged.
                default:
                    Log.Warn($"Unsupported PairingKind: {args.PairingKind}");
                    break;
            }
        }
    }
}
