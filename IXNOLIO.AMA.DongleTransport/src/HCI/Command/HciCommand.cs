/*
 * Base for every dongle command. GetEncodedPacket allocates a buffer of the subclass's data length
 * plus a 4-byte header, writes the header, then lets the subclass fill the payload from index 4.
 * Subclasses supply the class id, message id, payload length and fill step, and use the helpers
 * here to write little-endian bytes or copy arrays.
 */
using System;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// Represents a command to send to the underlying supported BT 4.0 module. <br/>
    /// Takes the contained data and encodes it for the module to understand.<br/>
    /// Must not be thread-safe. Only needs to fill up a Packet, that is not shared (e.g. local).
    /// </summary>
    public abstract class HciCommand : IHciCommand
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        abstract protected CommandClass GetCommandClassId();
        abstract protected byte GetDataLength();
        abstract protected byte GetMessageId();
        abstract protected void FillPacket(ref byte[] packet, ref int index);

        public byte[] GetEncodedPacket()
        {
            // GetDataLength is called again in LoadHeader, so it must return the same value both
            // times.
            byte dataLength = GetDataLength();
            byte headerLengh = 4;
            byte[] encodedPacket = new byte[dataLength + headerLengh];
            int index = 0;
            LoadHeader(ref encodedPacket, ref index);
            FillPacket(ref encodedPacket, ref index);
            return encodedPacket;
        }

        protected void LoadHeader(ref byte[] packet, ref int index)
        {
            packet[index++] = 0x00;
            packet[index++] = GetDataLength();
            CommandClass commandClassId = GetCommandClassId();
            packet[index++] = (byte)commandClassId;
            packet[index++] = GetMessageId();
        }

        protected void LoadDatabytes(ref byte[] data, ref int index, byte[] sourceData)
        {
            try
            {
                if (sourceData != null)
                {
                    int startIndex = index;
                    // Copies until the source ends or the packet is full, advancing index per
                    // byte; excess source bytes are dropped, and a null source writes nothing.
                    for (int i = startIndex; i < startIndex + sourceData.Length; i++)
                    {
                        if (data.Length <= i)
                        {
                            break;
                        }
                        data[i] = sourceData[i - startIndex];
                        index++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Info("Fehler in LoadData: " + e.Message);
            }
        }

        protected byte GetByteFromBitValue(uint value, byte byteNumber)
        {
            // Byte 0 is the lowest: for 3200 (0x0C80), byte 0 is 0x80 and byte 1 is 0x0C.
            return (byte)((value >> (8 * byteNumber)) & 0xFF);
        }

    }
}
