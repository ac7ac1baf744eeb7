/*
 * Encodes a connection-class request with message id 0 whose one-byte payload is the connection
 * handle.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 2.2.2: Terminates a link that has previously been created.
    /// </summary>
    class Disconnect : HciCommand
    {
        public ushort ConnectionHandle { get; set; }

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.Connection;
        }

        protected override byte GetDataLength()
        {
            return 1;
        }

        protected override byte GetMessageId()
        {
            return 0;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            // Only byte 0 of the handle is sent, so a handle of 0x0102 goes out as 0x02.
            packet[index++] = GetByteFromBitValue(ConnectionHandle, 0);
        }

    }
}
