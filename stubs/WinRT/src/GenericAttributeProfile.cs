// Stand-in for the Windows GATT client API (Windows.Devices.Bluetooth.GenericAttributeProfile): services
// and characteristics of a remote device (see RemoteDevice); only the members this product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Storage.Streams;
using WinRT;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
        ProtocolError = 2,
        AccessDenied = 3
    }

    [Flags]
    public enum GattCharacteristicProperties
    {
        None = 0,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2
    }

    public enum GattSessionStatus
    {
        Closed = 0,
        Active = 1
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        /// <summary>
        /// Always null in this stub, unlike Windows, which gives the ATT error code when Status is
        /// ProtocolError.
        /// </summary>
        public byte? ProtocolError => null;

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDescriptorsResult
    {
        internal GattDescriptorsResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status, byte? protocolError = null)
        {
            Status = status;
            ProtocolError = protocolError;
        }

        public GattCommunicationStatus Status { get; }

        public byte? ProtocolError { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    /// <summary>
    /// One service of a remote device; disposing it stops its characteristics' value events.
    /// </summary>
    public sealed class GattDeviceService : IDisposable
    {
        private readonly RemoteDevice remote;
        private readonly List<GattCharacteristic> characteristics = new List<GattCharacteristic>();

        internal GattDeviceService(RemoteDevice remote, BluetoothLEDevice device, Guid uuid)
        {
            this.remote = remote;
            Device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public BluetoothLEDevice Device { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            // cacheMode is ignored and every call needs the link, so an unreachable device fails
            // even in Cached mode, where Windows can answer from its cache.
            if (!remote.Connect())
            {
                return AsyncOperation.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
            }

            var found = remote.CharacteristicsOf(Uuid).Select(c => new GattCharacteristic(remote, c.Uuid, c.Properties)).ToArray();
            characteristics.AddRange(found);
            return AsyncOperation.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, found));
        }

        public void Dispose()
        {
            characteristics.ForEach(c => c.Close());
            characteristics.Clear();
        }
    }

    /// <summary>
    /// Writes go to the remote device's Write hook; values the device notifies or indicates
    /// arrive as ValueChanged once the client configuration descriptor asks for them.
    /// </summary>
    public sealed class GattCharacteristic
    {
        /// <summary>
        /// ATT error "Write Not Permitted".
        /// </summary>
        private const byte WriteNotPermitted = 0x03;

        private readonly RemoteDevice remote;

        internal GattCharacteristic(RemoteDevice remote, Guid uuid, GattCharacteristicProperties properties)
        {
            this.remote = remote;
            Uuid = uuid;
            CharacteristicProperties = properties;
            remote.ValueNotified += OnValueNotified;
        }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Guid Uuid { get; }

        public GattCharacteristicProperties CharacteristicProperties { get; }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            // writeOption is ignored, and any refusal, including a false answer from the Write
            // hook, reports Unreachable with no ATT error code, whereas Windows reports a write
            // the device rejects as ProtocolError.
            bool written = remote.Connect() && remote.Write != null && remote.Write(Uuid, value.ToArray());
            return AsyncOperation.FromResult(new GattWriteResult(written ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }

        public IAsyncOperation<GattDescriptorsResult> GetDescriptorsAsync(BluetoothCacheMode cacheMode)
        {
            // Only a status comes back, with no descriptors, unlike Windows, whose result also
            // lists the characteristic's descriptors; cacheMode is ignored here too.
            return AsyncOperation.FromResult(new GattDescriptorsResult(remote.Connect() ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }

        /// <summary>
        /// Asking for indications or notifications the characteristic does not offer is refused
        /// with a protocol error.
        /// </summary>
        public IAsyncOperation<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            if (!remote.Connect())
            {
                return AsyncOperation.FromResult(new GattWriteResult(GattCommunicationStatus.Unreachable));
            }

            var needed = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Indicate ? GattCharacteristicProperties.Indicate
                : clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify ? GattCharacteristicProperties.Notify
                : GattCharacteristicProperties.None;
            if (!CharacteristicProperties.HasFlag(needed))
            {
                return AsyncOperation.FromResult(new GattWriteResult(GattCommunicationStatus.ProtocolError, WriteNotPermitted));
            }

            remote.SetSubscription(Uuid, clientCharacteristicConfigurationDescriptorValue);
            return AsyncOperation.FromResult(new GattWriteResult(GattCommunicationStatus.Success));
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return AsyncOperation.FromResult(WriteClientCharacteristicConfigurationDescriptorWithResultAsync(clientCharacteristicConfigurationDescriptorValue).AsTask().Result.Status);
        }

        internal void Close()
        {
            remote.ValueNotified -= OnValueNotified;
        }

        private void OnValueNotified(Guid characteristicUuid, byte[] value)
        {
            if (characteristicUuid == Uuid)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer()));
            }
        }
    }

    /// <summary>
    /// The GATT session with a remote device; keeping the connection brings the link up.
    /// </summary>
    public sealed class GattSession : IDisposable
    {
        private readonly RemoteDevice remote;
        private bool maintainConnection;

        private GattSession(RemoteDevice remote)
        {
            this.remote = remote;
        }

        public GattSessionStatus SessionStatus => remote.ConnectionStatus == BluetoothConnectionStatus.Connected ? GattSessionStatus.Active : GattSessionStatus.Closed;

        public bool MaintainConnection
        {
            get => maintainConnection;
            set
            {
                // Clearing the flag never takes the link down in this stub, whereas Windows may
                // close the connection once nothing else holds it.
                maintainConnection = value;
                if (value)
                {
                    remote.Connect();
                }
            }
        }

        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
        {
            return AsyncOperation.FromResult(new GattSession(BluetoothLEStack.FindDevice(deviceId.Id)));
        }

        /// <summary>
        /// Closing the session stops keeping the connection.
        /// </summary>
        public void Dispose()
        {
            maintainConnection = false;
        }
    }
}
