// Stand-in for a remote Bluetooth LE device (a phone) as the Windows stack sees it; the peer that plays
// the phone creates one, adds its GATT characteristics and hands it to BluetoothLEStack.AddDevice.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace WinRT
{
    /// <summary>
    /// A remote device with its GATT characteristics. The link comes up with the first GATT call
    /// while the device is connectable; the peer takes it down by setting ConnectionStatus.
    /// </summary>
    public class RemoteDevice
    {
        private readonly List<(Guid Service, Guid Uuid, GattCharacteristicProperties Properties)> characteristics = new List<(Guid, Guid, GattCharacteristicProperties)>();
        private readonly Dictionary<Guid, GattClientCharacteristicConfigurationDescriptorValue> subscriptions = new Dictionary<Guid, GattClientCharacteristicConfigurationDescriptorValue>();
        private BluetoothConnectionStatus connectionStatus;

        public RemoteDevice(ulong bluetoothAddress, string name)
        {
            BluetoothAddress = bluetoothAddress;
            Name = name;
        }

        public ulong BluetoothAddress { get; }

        public string Name { get; }

        /// <summary>
        /// The system's id of the device, e.g. "BluetoothLE#0a:1b:2c:3d:4e:5f".
        /// </summary>
        public string Id => "BluetoothLE#" + AddressText;

        public bool IsPaired { get; set; }

        /// <summary>
        /// False while the device is out of reach: GATT calls then answer Unreachable.
        /// </summary>
        public bool IsConnectable { get; set; } = true;

        /// <summary>
        /// The pairing ceremony the device asks for, and the PIN it shows for ConfirmPinMatch.
        /// </summary>
        public DevicePairingKinds PairingKind { get; set; } = DevicePairingKinds.ConfirmOnly;

        public string Pin { get; set; }

        /// <summary>
        /// Setting it to another value raises ConnectionStatusChanged on the device's handles;
        /// going down also drops the client configuration (subscriptions) of the link.
        /// </summary>
        public BluetoothConnectionStatus ConnectionStatus
        {
            get => connectionStatus;
            set
            {
                if (connectionStatus == value)
                {
                    return;
                }

                connectionStatus = value;
                if (value == BluetoothConnectionStatus.Disconnected)
                {
                    lock (subscriptions)
                    {
                        subscriptions.Clear();
                    }
                }

                ConnectionStatusChanged?.Invoke();
            }
        }

        /// <summary>
        /// Receives what the PC writes to a characteristic (its UUID and the value); returns
        /// whether the device took it.
        /// </summary>
        public Func<Guid, byte[], bool> Write { get; set; }

        internal event Action ConnectionStatusChanged;

        internal event Action<Guid, byte[]> ValueNotified;

        /// <summary>
        /// The PC wrote a characteristic's client configuration descriptor.
        /// </summary>
        internal event Action<Guid, GattClientCharacteristicConfigurationDescriptorValue> SubscriptionChanged;

        /// <summary>
        /// Six address bytes, most significant first, lowercase hex joined by colons.
        /// </summary>
        internal string AddressText => string.Join(":", BitConverter.GetBytes(BluetoothAddress).Take(6).Reverse().Select(b => b.ToString("x2")));

        internal IEnumerable<Guid> Services => characteristics.Select(c => c.Service).Distinct();

        public void AddCharacteristic(Guid service, Guid uuid, GattCharacteristicProperties properties)
        {
            characteristics.Add((service, uuid, properties));
        }

        /// <summary>
        /// A value the device notifies or indicates. It reaches the PC only while the PC has
        /// asked for it through the client configuration descriptor; returns whether it did.
        /// </summary>
        public bool Notify(Guid uuid, byte[] value)
        {
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(uuid, out var subscription) || subscription == GattClientCharacteristicConfigurationDescriptorValue.None)
                {
                    return false;
                }
            }

            ValueNotified?.Invoke(uuid, value);
            return true;
        }

        internal IEnumerable<(Guid Uuid, GattCharacteristicProperties Properties)> CharacteristicsOf(Guid service)
        {
            return characteristics.Where(c => c.Service == service).Select(c => (c.Uuid, c.Properties));
        }

        internal void SetSubscription(Guid uuid, GattClientCharacteristicConfigurationDescriptorValue value)
        {
            lock (subscriptions)
            {
                subscriptions[uuid] = value;
            }

            SubscriptionChanged?.Invoke(uuid, value);
        }

        /// <summary>
        /// Brings the link up if the device is connectable; returns whether it is up.
        /// </summary>
        internal bool Connect()
        {
            if (ConnectionStatus == BluetoothConnectionStatus.Disconnected && IsConnectable)
            {
                ConnectionStatus = BluetoothConnectionStatus.Connected;
            }

            return ConnectionStatus == BluetoothConnectionStatus.Connected;
        }
    }
}
