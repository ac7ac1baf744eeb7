// Stand-in for the Windows device enumeration and pairing API (Windows.Devices.Enumeration) for the
// remote LE devices the stack knows; only the members this product calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using WinRT;

namespace Windows.Devices.Enumeration
{
    [Flags]
    public enum DevicePairingKinds
    {
        None = 0,
        ConfirmOnly = 1,
        DisplayPin = 2,
        ProvidePin = 4,
        ConfirmPinMatch = 8
    }

    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5
    }

    public enum DevicePairingResultStatus
    {
        Paired = 0,
        NotPaired = 2,
        AlreadyPaired = 3,
        RejectedByHandler = 17
    }

    /// <summary>
    /// A snapshot of a remote device's properties; only the pairing state reads the device live.
    /// </summary>
    public class DeviceInformation
    {
        internal const string PairedSelector = "System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#";

        internal DeviceInformation(RemoteDevice remote)
        {
            Id = remote.Id;
            Name = remote.Name;
            Pairing = new DeviceInformationPairing(remote);
            Properties = new Dictionary<string, object>
            {
                ["System.ItemNameDisplay"] = remote.Name,
                ["System.Devices.Aep.DeviceAddress"] = remote.AddressText,
                ["System.Devices.Aep.IsConnected"] = remote.ConnectionStatus == Bluetooth.BluetoothConnectionStatus.Connected,
                ["System.Devices.Aep.IsPaired"] = remote.IsPaired,
                ["System.Devices.Aep.Bluetooth.Le.IsConnectable"] = remote.IsConnectable
            };
        }

        public string Id { get; }

        public string Name { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        public DeviceInformationPairing Pairing { get; }

        /// <summary>
        /// Understands the selector of BluetoothLEDevice.GetDeviceSelectorFromPairingState; any
        /// other selector lists every known device. All properties are always filled.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties)
        {
            var devices = BluetoothLEStack.Devices;
            // additionalProperties is ignored; instead of evaluating the AQS query as Windows
            // does, this stub only recognizes the paired-state prefix and treats any ending other
            // than True as not paired.
            if (aqsFilter != null && aqsFilter.StartsWith(PairedSelector, StringComparison.Ordinal))
            {
                bool paired = aqsFilter.EndsWith("True", StringComparison.Ordinal);
                devices = devices.Where(device => device.IsPaired == paired).ToList();
            }

            return AsyncOperation.FromResult(new DeviceInformationCollection(devices.Select(device => new DeviceInformation(device)).ToList()));
        }

        /// <summary>
        /// A new snapshot of a known device; an unknown id throws, as it does on Windows.
        /// </summary>
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // kind and additionalProperties are ignored: the id is matched only against devices
            // the stack knows, whereas Windows uses the kind to resolve the id.
            var found = BluetoothLEStack.FindDevice(deviceId) ?? throw new ArgumentException("Element not found.", nameof(deviceId));
            return AsyncOperation.FromResult(new DeviceInformation(found));
        }
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list)
        {
        }
    }

    public sealed class DeviceInformationPairing
    {
        private readonly RemoteDevice remote;

        internal DeviceInformationPairing(RemoteDevice remote)
        {
            this.remote = remote;
            Custom = new DeviceInformationCustomPairing(remote);
        }

        public bool IsPaired => remote.IsPaired;

        public DeviceInformationCustomPairing Custom { get; }
    }

    /// <summary>
    /// Pairs with the ceremony the remote device asks for (its PairingKind and Pin) when the caller
    /// offers that kind: the PairingRequested handlers must accept it, within their deferral if
    /// they take one.
    /// </summary>
    public sealed class DeviceInformationCustomPairing
    {
        private readonly RemoteDevice remote;

        internal DeviceInformationCustomPairing(RemoteDevice remote)
        {
            this.remote = remote;
        }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported)
        {
            return AsyncOperation.FromTask(PairTaskAsync(pairingKindsSupported));
        }

        private async Task<DevicePairingResult> PairTaskAsync(DevicePairingKinds pairingKindsSupported)
        {
            if (remote.IsPaired)
            {
                return new DevicePairingResult(DevicePairingResultStatus.AlreadyPaired);
            }

            if ((pairingKindsSupported & remote.PairingKind) == 0)
            {
                return new DevicePairingResult(DevicePairingResultStatus.NotPaired);
            }

            var args = new DevicePairingRequestedEventArgs(remote.PairingKind, remote.Pin);
            PairingRequested?.Invoke(this, args);
            if (args.Deferral != null)
            {
                await args.Deferral.Completed;
            }

            remote.IsPaired = args.Accepted;
            return new DevicePairingResult(args.Accepted ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.RejectedByHandler);
        }
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        internal DevicePairingRequestedEventArgs(DevicePairingKinds pairingKind, string pin)
        {
            PairingKind = pairingKind;
            Pin = pin;
        }

        public DevicePairingKinds PairingKind { get; }

        public string Pin { get; }

        internal bool Accepted { get; private set; }

        internal Deferral Deferral { get; private set; }

        public void Accept()
        {
            Accepted = true;
        }

        public Deferral GetDeferral()
        {
            return Deferral = new Deferral();
        }
    }

    public sealed class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status)
        {
            Status = status;
        }

        public DevicePairingResultStatus Status { get; }
    }
}
