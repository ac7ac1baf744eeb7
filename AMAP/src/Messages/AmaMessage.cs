using AMAP.Transport;

namespace AMAP.Messages
{
    /// <summary>
    /// Base of every AMAP message: its type, its sequence id and the conversion from and to the
    /// raw message that travels in packets.
    /// </summary>
    public abstract class AmaMessage
    {
        private static readonly object SequenceIdLock = new object();
        private static byte lastSequenceId;

        public AmaMessageType Type { get; protected set; }

        public byte SequenceId { get; set; }

        /// <summary>
        /// Hands out the next sequence id of this process; after 255 it wraps to 0.
        /// </summary>
        protected static byte GetUniqueSequenceId()
        {
            lock (SequenceIdLock)
            {
                return unchecked(++lastSequenceId);
            }
        }

        public abstract void FromRawMessage(RawMessage rawMessage);

        public abstract RawMessage ToRawMessage();
    }
}
