// Stand-in for the Windows Bluetooth device API (Windows.Devices.Bluetooth): the PC's adapter and the
// remote LE devices the stack knows (see BluetoothLEStack); only the members this product calls.
using System;
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;
using WinRT;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success = 0,
        RadioNotAvailable = 1
    }

    public enum BluetoothCacheMode
    {
        Cached = 0,
        Uncached = 1
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1
    }

    /// <summary>
    /// The PC's one Bluetooth LE adapter: present, central role, with its radio.
    /// </summary>
    public sealed class BluetoothAdapter
    {
        internal BluetoothAdapter()
        {
        }

        public bool IsLowEnergySupported => true;

        public bool IsCentralRoleSupported => true;

        public bool IsPeripheralRoleSupported => false;

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return AsyncOperation.FromResult(BluetoothLEStack.Adapter);
        }

        public IAsyncOperation<Radio> GetRadioAsync()
        {
            return AsyncOperation.FromResult(BluetoothLEStack.Radio);
        }
    }

    public sealed class BluetoothDeviceId
    {
        internal BluetoothDeviceId(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    /// <summary>
    /// One handle on a remote device; several handles on the same device share its state. The
    /// link comes up with the first GATT call and goes down when the peer says so.
    /// </summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly RemoteDevice remote;

        private BluetoothLEDevice(RemoteDevice remote)
        {
            this.remote = remote;
            remote.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        public event TypedEventHandler<BluetoothLEDevice, object> NameChanged;

        public event TypedEventHandler<BluetoothLEDevice, object> GattServicesChanged;

        public ulong BluetoothAddress => remote.BluetoothAddress;

        public BluetoothDeviceId BluetoothDeviceId => new BluetoothDeviceId(remote.Id);

        public BluetoothConnectionStatus ConnectionStatus => remote.ConnectionStatus;

        public DeviceInformation DeviceInformation => new DeviceInformation(remote);

        public string DeviceId => remote.Id;

        public string Name => remote.Name;

        /// <summary>
        /// Gives null for an address the stack has not seen.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var found = BluetoothLEStack.FindDevice(bluetoothAddress);
            return AsyncOperation.FromResult(found == null ? null : new BluetoothLEDevice(found));
        }

        /// <summary>
        /// Gives null for an id the stack does not know.
        /// </summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var found = BluetoothLEStack.FindDevice(deviceId);
            return AsyncOperation.FromResult(found == null ? null : new BluetoothLEDevice(found));
        }

        /// <summary>
        /// The query DeviceInformation.FindAllAsync understands.
        /// </summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return DeviceInformation.PairedSelector + (pairingState ? "True" : "False");
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
        {
            if (!remote.Connect())
            {
                return AsyncOperation.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
            }

            var services = remote.Services.Where(uuid => uuid == serviceUuid).Select(uuid => new GattDeviceService(remote, this, uuid)).ToArray();
            return AsyncOperation.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        public void Dispose()
        {
            remote.ConnectionStatusChanged -= OnConnectionStatusChanged;
        }

        private void OnConnectionStatusChanged()
        {
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}
