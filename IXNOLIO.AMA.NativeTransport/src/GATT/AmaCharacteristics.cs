using System;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    /// <summary>
    /// All characteristic registers for the AMA NFC Bike service.
    /// </summary>
    internal class AmaCharacteristics
    {
        /// <summary>
        /// Receive characteristic used to receive data from the bike.
        /// </summary>
        public static readonly Guid ReceiveGuid = new Guid("c1ec8e77-7a10-405a-a429-c195b15650f5");

        /// <summary>
        /// Send characteristic used to send messages to the bike.
        /// </summary>
        public static readonly Guid SendGuid = new Guid("c1ec8e88-7a10-405a-a429-c195b15650f5");
    }
}
