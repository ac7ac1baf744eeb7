/*
 * Encodes a GAP request with message id 0x07 carrying scan interval and scan window as 16-bit
 * little-endian values, followed by an active-scan flag byte.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Command
{
    /// <summary>
    /// 2.2.17 GAP – Write Scan Parameters
    /// </summary>
    public class SetScanParameters : HciCommand
    {
        public ushort ScanInterval { get; set; } = 0x4B;
        public ushort ScanWindow { get; set; } = 0x32;
        public bool Active { get; set; }

        protected override CommandClass GetCommandClassId()
        {
            return CommandClass.GenericAccessProfile;
        }

        protected override byte GetDataLength()
        {
            return 5;
        }

        protected override byte GetMessageId()
        {
            return 0x07;
        }

        protected override void FillPacket(ref byte[] packet, ref int index)
        {
            // With the defaults the payload is 0x4B, 0x00, 0x32, 0x00, then 0x01 if Active is set
            // or 0x00 otherwise.
            packet[index++] = GetByteFromBitValue(ScanInterval, 0);
            packet[index++] = GetByteFromBitValue(ScanInterval, 1);
            packet[index++] = GetByteFromBitValue(ScanWindow, 0);
            packet[index++] = GetByteFromBitValue(ScanWindow, 1);
            packet[index++] = Active ? (byte)0x01 : (byte)0x00;
        }

    }
}
