// Stand-in for the Windows Bluetooth LE advertisement API (Windows.Devices.Bluetooth.Advertisement):
// watchers with their filters, and the advertisements BluetoothLEStack.ReceiveAdvertisement hands them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Devices.Radios;
using Windows.Storage.Streams;
using WinRT;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1
    }

    public enum BluetoothLEAdvertisementType
    {
        ConnectableUndirected = 0,
        ConnectableDirected = 1,
        ScannableUndirected = 2,
        NonConnectableUndirected = 3,
        ScanResponse = 4
    }

    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Aborted = 4
    }

    /// <summary>
    /// One AD structure of an advertisement: its type byte and data, without the length byte.
    /// </summary>
    public sealed class BluetoothLEAdvertisementDataSection
    {
        internal BluetoothLEAdvertisementDataSection(byte dataType, byte[] data)
        {
            DataType = dataType;
            Data = data.AsBuffer();
        }

        public byte DataType { get; }

        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEManufacturerData
    {
        public ushort CompanyId { get; set; }
    }

    /// <summary>
    /// An advertisement's payload, or what a filter asks for.
    /// </summary>
    public sealed class BluetoothLEAdvertisement
    {
        private const byte Flags = 0x01;
        private const byte IncompleteServiceUuids128 = 0x06;
        private const byte CompleteServiceUuids128 = 0x07;
        private const byte ManufacturerSpecificData = 0xFF;

        public IList<Guid> ServiceUuids { get; } = new List<Guid>();

        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = new List<BluetoothLEAdvertisementDataSection>();

        public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();

        /// <summary>
        /// Reads the AD structures (length, type, data) of the advertising data as sent over the air;
        /// 128-bit service UUIDs arrive least significant byte first. The flags are no data section
        /// (the real stack keeps them apart). Parsing ends at a zero length or at a structure that
        /// runs past the end.
        /// </summary>
        internal static BluetoothLEAdvertisement Parse(byte[] payload)
        {
            var advertisement = new BluetoothLEAdvertisement();
            int index = 0;
            while (index < payload.Length && payload[index] > 0 && index + payload[index] < payload.Length)
            {
                byte dataType = payload[index + 1];
                byte[] data = payload.Skip(index + 2).Take(payload[index] - 1).ToArray();
                index += payload[index] + 1;

                if (dataType != Flags)
                {
                    advertisement.DataSections.Add(new BluetoothLEAdvertisementDataSection(dataType, data));
                }

                if (dataType == IncompleteServiceUuids128 || dataType == CompleteServiceUuids128)
                {
                    for (int offset = 0; offset + 16 <= data.Length; offset += 16)
                    {
                        byte[] uuid = data.Skip(offset).Take(16).Reverse().ToArray();
                        advertisement.ServiceUuids.Add(new Guid(BitConverter.ToString(uuid).Replace("-", string.Empty)));
                    }
                }
                else if (dataType == ManufacturerSpecificData && data.Length >= 2)
                {
                    advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData { CompanyId = BitConverter.ToUInt16(data, 0) });
                }
            }

            return advertisement;
        }
    }

    /// <summary>
    /// Matches when a data section of DataType holds Data at Offset.
    /// </summary>
    public sealed class BluetoothLEAdvertisementBytePattern
    {
        public BluetoothLEAdvertisementBytePattern(byte dataType, short offset, IBuffer data)
        {
            DataType = dataType;
            Offset = offset;
            Data = data;
        }

        public byte DataType { get; }

        public short Offset { get; }

        public IBuffer Data { get; }

        internal bool Matches(BluetoothLEAdvertisement advertisement)
        {
            byte[] pattern = Data.ToArray();
            return advertisement.DataSections.Any(section => section.DataType == DataType
                && section.Data.ToArray().Skip(Offset).Take(pattern.Length).SequenceEqual(pattern));
        }
    }

    /// <summary>
    /// What a watcher lets through: every manufacturer company id of Advertisement must be
    /// present, and, when byte patterns are set, at least one of them must match.
    /// </summary>
    public sealed class BluetoothLEAdvertisementFilter
    {
        public BluetoothLEAdvertisement Advertisement { get; } = new BluetoothLEAdvertisement();

        public IList<BluetoothLEAdvertisementBytePattern> BytePatterns { get; } = new List<BluetoothLEAdvertisementBytePattern>();

        internal bool Matches(BluetoothLEAdvertisement received)
        {
            return Advertisement.ManufacturerData.All(wanted => received.ManufacturerData.Any(data => data.CompanyId == wanted.CompanyId))
                && (BytePatterns.Count == 0 || BytePatterns.Any(pattern => pattern.Matches(received)));
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(BluetoothLEAdvertisement advertisement, ulong bluetoothAddress, short rawSignalStrengthInDBm, BluetoothLEAdvertisementType advertisementType)
        {
            Advertisement = advertisement;
            BluetoothAddress = bluetoothAddress;
            RawSignalStrengthInDBm = rawSignalStrengthInDBm;
            AdvertisementType = advertisementType;
        }

        public BluetoothLEAdvertisement Advertisement { get; }

        public ulong BluetoothAddress { get; }

        public short RawSignalStrengthInDBm { get; }

        public BluetoothLEAdvertisementType AdvertisementType { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        internal BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
        {
            Error = error;
        }

        public BluetoothError Error { get; }
    }

    /// <summary>
    /// While started, it raises Received for each advertisement its filter lets through; a
    /// passive watcher sends no scan requests, so it sees no scan responses.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs> Stopped;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public BluetoothLEAdvertisementFilter AdvertisementFilter { get; } = new BluetoothLEAdvertisementFilter();

        /// <summary>
        /// With the radio off the watcher is aborted at once with RadioNotAvailable.
        /// </summary>
        public void Start()
        {
            if (BluetoothLEStack.Radio.State != RadioState.On)
            {
                Abort(BluetoothError.RadioNotAvailable);
                return;
            }

            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            BluetoothLEStack.AddWatcher(this);
        }

        public void Stop()
        {
            if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
            {
                return;
            }

            BluetoothLEStack.RemoveWatcher(this);
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
        }

        internal void Abort(BluetoothError error)
        {
            BluetoothLEStack.RemoveWatcher(this);
            Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(error));
        }

        internal void Deliver(BluetoothLEAdvertisementReceivedEventArgs args)
        {
            if (Status != BluetoothLEAdvertisementWatcherStatus.Started
                || (ScanningMode == BluetoothLEScanningMode.Passive && args.AdvertisementType == BluetoothLEAdvertisementType.ScanResponse)
                || !AdvertisementFilter.Matches(args.Advertisement))
            {
                return;
            }

            Received?.Invoke(this, args);
        }
    }
}
