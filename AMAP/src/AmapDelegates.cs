/*
 * Declares the callback signatures used between the client, transport and receiver for raw bytes,
 * decoded messages and packet time-outs.
 */
using AMAP.Messages;

namespace AMAP
{
    public class AmapDelegates
    {
        public delegate void RawDataDelegate(byte[] data);

        public delegate void ReceiveDelegate(AmaMessage message);
    }

    public delegate void PacketTimedOutEventHandler(object sender, PacketTimedOutEventArgs e);
}
