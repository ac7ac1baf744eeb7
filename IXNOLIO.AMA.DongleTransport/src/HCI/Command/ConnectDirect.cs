/*
 * Builds a GAP connect request for one device address, with connection interval bounds, timeout
 * and slave latency packed little-endian after the address and address-type byte.
 */
using System;
using AmaUtils;

namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 2.2.13 GAP – Connect Direct
    /// </summary>
    public class ConnectDirect : HciCommand
    {
        public AddrType AddressType { get; set; } = AddrType.Random;
        public byte[] BluetoothAddress { get; set; }
        public ushort MinConnectionInterval { get; set; } = 60;
        public ushort MaxConnectionInterval { get; set; } = 76;
        public ushort Timeout { get; set; } = 3200;
        public ushort SlaveLatency { get; set; }

        public override string ToString()
        {
            // Converts the raw fields for logging using interval units of 1.25 ms and timeout
            // units of 10 ms, so the defaults 60, 76 and 3200 show as 75ms, 95ms and 32000ms.
            return $"[BluetoothAddress: {BluetoothAddress?.ToHex()}, AddressType: {AddressType}, MinConnectionInterval {MinConnectionInterval * 1.25}ms, MaxConnectionInterval: {MaxConnectionInterval * 1.25}ms, Timeout: {Timeout * 10}ms, SlaveLatency: {SlaveLatency} ]";
        }

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.GenericAccessProfile;
        }

        protected override byte GetDataLength()
        {
            // 15 bytes: a 6-byte address, one address-type byte and four 16-bit values at two
            // bytes each (6 + 1 + 8).
            return 15;
        }

        protected override byte GetMessageId()
        {
            return 0x03;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            // The address is copied as given, so it must be exactly 6 bytes for the fields after
            // it to land in place.
            LoadDatabytes(ref packet, ref index, BluetoothAddress);
            packet[index++] = (byte)AddressType;
            packet[index++] = GetByteFromBitValue(MinConnectionInterval, 0);
            packet[index++] = GetByteFromBitValue(MinConnectionInterval, 1);
            packet[index++] = GetByteFromBitValue(MaxConnectionInterval, 0);
            packet[index++] = GetByteFromBitValue(MaxConnectionInterval, 1);
            packet[index++] = GetByteFromBitValue(Timeout, 0);
            packet[index++] = GetByteFromBitValue(Timeout, 1);
            packet[index++] = GetByteFromBitValue(SlaveLatency, 0);
            packet[index++] = GetByteFromBitValue(SlaveLatency, 1);
        }
    }
}
