/*
 * Turns a raw event packet into a typed event object, picked by its class code and method code,
 * with one private parser per event kind. Each parser reads the byte array with a shared position
 * counter through ByteDataUtils.ReadSinglebyte. It joins byte pairs into ushort fields with
 * BitConverter, so on a little-endian host the first byte is the low one. ExtractValueData gives
 * the rest of the packet for payloads, UUIDs and trailing data. CreateEvent sets the method code
 * once after the switch, so the parsers never set it.
 */
using System;
using System.Linq;
using AmaUtils;

namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class EventCreator
    {
        /// <summary>
        /// Returns null for unknown class and method pairs; the method code is stored only on a
        /// created event.
        /// </summary>
        public static IHciEvent CreateEvent(ushort classCode, ushort methodCode, byte[] data)
        {
            HciEvent hciEvent = null;
            switch (classCode)
            {
                // Class 0x03 has only two events: method 0 is a connection and method 4 a
                // disconnection. Any other method leaves the event null.
                case 0x03:
                    if (methodCode == 0)
                    {
                        hciEvent = CreateConnectionEvent(data);
                    }
                    else if (methodCode == 4)
                    {
                        hciEvent = CreateDisconnectedEvent(data);
                    }
                    break;
                // The method code is not checked here, so every method of class 0x06 gives a
                // ScanResponseEvent.
                case 0x06:
                    // Bytes 2 to 7 are the six-byte address, padded with two zero bytes to 8 and
                    // read as a little-endian ulong.
                    ulong address = BitConverter.ToUInt64(data.SubArray(2, 6).Concat(new byte[2]).ToArray(), 0);
                    // Byte 0 is the RSSI and byte 1 the packet type; the full raw packet is kept
                    // as event data.
                    hciEvent = new ScanResponseEvent { Rssi = data[0], BluetoothAddress = address, PacketType = (AdvPacketType)data[1]};
                    // Only scan responses and connections keep bytes with SetData. The other
                    // parsers drop anything they don't read.
                    hciEvent.SetData(data);
                    break;
                // Class 0x04 methods map as 4 to InformationFound, 1 to ProcedureCompleted, 5 to
                // AttributeValue and 2 to GroupFoundEvent. Methods 0, 3 and any others give null.
                case 0x04:
                    if (methodCode == 4)
                    {
                        // Only when byte 3 is 0x10 is this turned into InformationFound; other
                        // values yield null.
                        if (data[3] == 0x10)
                        {
                            // Byte 3 comes after the handle byte and the two-byte characteristic
                            // handle. It is the byte CreateInformationFound skips.
                            hciEvent = CreateInformationFound(data);
                        }
                    }
                    else if (methodCode == 1)
                    {
                        hciEvent = CreateProcedureCompleted(data);
                    }
                    else if (methodCode == 5)
                    {
                        hciEvent = CreateAttributeValue(data);
                    }
                    else if (methodCode == 2)
                    {
                        hciEvent = CreateGroupFound(data);
                    }
                    break;
                // Class 0x00 method 0 is the boot event. Its payload is not parsed.
                case 0x00:
                    if (methodCode == 0)
                    {
                        hciEvent = CreateSystemBootEvent(data);
                    }
                    break;
            }
            // The null-conditional call lets unknown pairs return null here instead of throwing.
            hciEvent?.SetMethodCode(methodCode);
            return hciEvent;
        }

        /// <summary>
        /// Layout is byte 0 for the handle and bytes 1 to 2 for the reason. For example 05 16 02
        /// gives handle 5 and reason 0x0216. Any later bytes are ignored.
        /// </summary>
        private static DisconnectedEvent CreateDisconnectedEvent(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            // Reason is the two bytes after the handle, little-endian.
            ushort reason = BitConverter.ToUInt16(new []{ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position)}, 0);

            DisconnectedEvent disconnectedEvent = new DisconnectedEvent
            {
                ConnectionHandle = connectionHandle,
                Reason = reason,
            };

            return disconnectedEvent;
        }

        /// <summary>
        /// Offsets are 0 handle, 1 flags, 2 to 7 address, 8 address type, 9 to 10 interval, 11 to
        /// 12 timeout, 13 to 14 latency and 15 bonding. The trailing data starts at 16, so a packet
        /// of exactly 16 bytes gets an empty data array.
        /// </summary>
        private static ConnectionEvent CreateConnectionEvent(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            var flags = ByteDataUtils.ReadSinglebyte(data, ref position);
            // Six address bytes read in wire order, then rendered as hex in that order.
            byte[] address = new[] { ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position),
                ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position),
                ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position) };
            // A value with no matching AddrType member is still cast and kept as its number.
            var addressType = ByteDataUtils.ReadSinglebyte(data, ref position);
            // The reads must stay in this order (interval, timeout, latency), because each one
            // advances the shared position. Swapping two would mix up the fields.
            ushort connectionInterval = BitConverter.ToUInt16(new[] { ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position) }, 0);
            byte[] timeOutBytes = { ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position) };
            ushort timeOut = BitConverter.ToUInt16(timeOutBytes, 0);
            byte[] slaveLatencyBytes = { ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position) };
            ushort slaveLatency = BitConverter.ToUInt16(slaveLatencyBytes, 0);
            var bonding = ByteDataUtils.ReadSinglebyte(data, ref position);

            ConnectionEvent connectionEvent = new ConnectionEvent
            {
                ConnectionHandle = connectionHandle,
                Flags = flags,
                BluetoothAddress = address.ToHex(),
                AddressType = (AddrType)addressType,
                ConnectionInterval = connectionInterval,
                Timeout = timeOut,
                SlaveLatency = slaveLatency,
                Bonding = bonding,
            };
            // Any bytes after the bonding byte are kept as event data.
            connectionEvent.SetData(ExtractValueData(data, position));
            return connectionEvent;
        }

        /// <summary>
        /// Successful is derived from the status alone. For example 01 00 00 gives handle 1, status
        /// 0 and success. 01 81 01 gives status 0x0181 and no success.
        /// </summary>
        private static ProcedureCompleted CreateProcedureCompleted(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            ushort status = BitConverter.ToUInt16(new []{ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position)}, 0);

            ProcedureCompleted procedureCompleted = new ProcedureCompleted
            {
                ConnectionHandle = connectionHandle,
                Status = status,
                Successful = status == 0
            };

            return procedureCompleted;
        }

        /// <summary>
        /// Offsets are 0 connection handle, 1 to 2 attribute handle, 3 type, 4 length and 5 onward
        /// payload. The payload runs to the end of the packet and is not cut to the length byte, so
        /// PayloadLength and Payload.Length can differ.
        /// </summary>
        private static AttributeValue CreateAttributeValue(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            ushort attributeHandle = BitConverter.ToUInt16(new []{ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position)}, 0);

            AttributeValue attributeValue = new AttributeValue()
            {
                ConnectionHandle = connectionHandle,
                AttributeHandle = attributeHandle,
                AttributeType = (AttributeType)data[position++]
            };

            // Every type carries a length byte before the payload, reads as well as notifications
            // and indications.
            ushort payloadLength = ByteDataUtils.ReadSinglebyte(data, ref position);
            attributeValue.PayloadLength = payloadLength;
            attributeValue.Payload = ExtractValueData(data, position);

            return attributeValue;
        }

        /// <summary>
        /// Only the handle is read through position. Bytes 1 to 5 are passed over because the UUID
        /// is taken from the fixed offset 6.
        /// </summary>
        private static GroupFoundEvent CreateGroupFound(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            // UUID is taken from offset 6 to the end and reversed to big-endian before hex
            // formatting.
            var serviceUuid = ExtractValueData(data, 6);
            // Reversing works on the copy made by ExtractValueData, so the caller's array is left
            // alone. For example, UUID bytes 00 18 become 18 00 before hex formatting.
            Array.Reverse(serviceUuid);

            GroupFoundEvent groupFound = new GroupFoundEvent()
            {
                ConnectionHandle = connectionHandle,
                ServiceUuid = serviceUuid.ToHex(),
            };

            return groupFound;
        }

        /// <summary>
        /// Offsets are 0 connection handle, 1 to 2 characteristic handle, 3 skipped and 4 onward
        /// UUID. Unlike CreateGroupFound, the UUID bytes are formatted in wire order without
        /// reversing.
        /// </summary>
        private static InformationFound CreateInformationFound(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            ushort characteristichandle = BitConverter.ToUInt16(new[] { ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position) }, 0);

            // Skips one byte between the handle and the UUID.
            position += 1;
            string uuid = ExtractValueData(data, position).ToHex();

            InformationFound informationFound = new InformationFound()
            {
                ConnectionHandle = connectionHandle,
                CharacteristicHandle = characteristichandle,
                UUID = uuid
            };

            return informationFound;
        }

        /// <summary>
        /// The data argument is unused, so a boot packet of any length is accepted.
        /// </summary>
        private static SystemBootEvent CreateSystemBootEvent(byte[] data)
        {
            return new SystemBootEvent();
        }

        /// <summary>
        /// Copies from index to the end; index equal to data.Length gives an empty array, a larger
        /// index throws.
        /// </summary>
        private static byte[] ExtractValueData(byte[] data, int index)
        {
            // The size is the count from index to the end, so the copy ends exactly at the last
            // byte of data.
            byte[] extractedData = new byte[data.Length - index];
            Buffer.BlockCopy(data, index, extractedData, 0, extractedData.Length);
            return extractedData;
        }
    }
}
