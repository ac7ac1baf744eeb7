// Stand-in for the Windows Bluetooth LE stack itself: the host side behind the Windows.* stand-in
// types of this assembly. What the real stack receives over the air comes in here.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Radios;

namespace WinRT
{
    /// <summary>
    /// The PC's Bluetooth LE stack: one adapter with its radio, the started advertisement
    /// watchers and the remote devices in range. A peer standing in for the phones feeds it:
    /// advertisements through <see cref="ReceiveAdvertisement"/>, devices through
    /// <see cref="AddDevice"/>, and GATT values through <see cref="RemoteDevice.Notify"/>; what
    /// the PC writes leaves through <see cref="RemoteDevice.Write"/>. The phone stand-in in another
    /// process reaches the stack through a loopback socket (see <see cref="ListenForPeers"/>).
    /// </summary>
    public static class BluetoothLEStack
    {
        /// <summary>
        /// The environment variable holding the port on 127.0.0.1 where the stack waits for phones.
        /// </summary>
        private const string PeerPortVariable = "WINRT_PEER_PORT";

        private static readonly object StackLock = new object();
        private static readonly List<BluetoothLEAdvertisementWatcher> StartedWatchers = new List<BluetoothLEAdvertisementWatcher>();
        private static readonly List<RemoteDevice> KnownDevices = new List<RemoteDevice>();

        static BluetoothLEStack()
        {
            string port = Environment.GetEnvironmentVariable(PeerPortVariable);
            if (!string.IsNullOrEmpty(port))
            {
                ListenForPeers(int.Parse(port));
            }
        }

        internal static BluetoothAdapter Adapter { get; } = new BluetoothAdapter();

        internal static Radio Radio { get; } = new Radio();

        internal static IList<RemoteDevice> Devices
        {
            get
            {
                lock (StackLock)
                {
                    return KnownDevices.ToList();
                }
            }
        }

        /// <summary>
        /// One advertisement heard over the air: the advertising data as sent (AD structures of
        /// length, type and data). Every started watcher whose filter matches raises Received
        /// on the caller's thread.
        /// </summary>
        public static void ReceiveAdvertisement(ulong bluetoothAddress, short rawSignalStrengthInDBm, BluetoothLEAdvertisementType advertisementType, byte[] advertisingData)
        {
            var args = new BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEAdvertisement.Parse(advertisingData), bluetoothAddress, rawSignalStrengthInDBm, advertisementType);
            List<BluetoothLEAdvertisementWatcher> watchers;
            lock (StackLock)
            {
                watchers = StartedWatchers.ToList();
            }

            watchers.ForEach(watcher => watcher.Deliver(args));
        }

        /// <summary>
        /// Lets phone stand-ins connect on 127.0.0.1 at the port (0: any free port); returns the
        /// port. Each connected phone feeds advertisements, declares its device and exchanges GATT
        /// values as described at PeerLink.
        /// </summary>
        public static int ListenForPeers(int port)
        {
            return PeerLink.Listen(port);
        }

        /// <summary>
        /// Makes a device known to the stack, replacing one with the same address.
        /// </summary>
        public static void AddDevice(RemoteDevice device)
        {
            lock (StackLock)
            {
                KnownDevices.RemoveAll(known => known.BluetoothAddress == device.BluetoothAddress);
                KnownDevices.Add(device);
            }
        }

        internal static RemoteDevice FindDevice(ulong bluetoothAddress)
        {
            return Devices.FirstOrDefault(device => device.BluetoothAddress == bluetoothAddress);
        }

        internal static RemoteDevice FindDevice(string id)
        {
            return Devices.FirstOrDefault(device => device.Id == id);
        }

        internal static void AddWatcher(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (StackLock)
            {
                StartedWatchers.Add(watcher);
            }
        }

        internal static void RemoveWatcher(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (StackLock)
            {
                StartedWatchers.Remove(watcher);
            }
        }

        /// <summary>
        /// The radio went off: every started watcher stops with RadioNotAvailable and every link
        /// goes down.
        /// </summary>
        internal static void AbortWatchers()
        {
            List<BluetoothLEAdvertisementWatcher> watchers;
            lock (StackLock)
            {
                watchers = StartedWatchers.ToList();
            }

            watchers.ForEach(watcher => watcher.Abort(BluetoothError.RadioNotAvailable));
            Devices.ToList().ForEach(device => device.ConnectionStatus = BluetoothConnectionStatus.Disconnected);
        }
    }
}
