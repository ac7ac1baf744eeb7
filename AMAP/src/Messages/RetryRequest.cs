/*
 * Holds a two-byte packet number from which sending restarts, written in machine byte order.
 */
using System;

namespace AMAP.Messages
{

    /// <summary>
    ///     Part of mobile phone implementation when using TLV format and errors.
    ///     Phone tells server to restart sending data.
    /// </summary>
    public class RetryRequest : AmaMessage
    {

        public RetryRequest()
        {
            Type = AmaMessageType.RetryRequest;
        }

        public ushort RetryStartingFromPacketNo { get; set; }
        /// <summary>
        /// Used as the outgoing header id in place of SequenceId. FromRawMessage does not fill it;
        /// it stores the header id in SequenceId instead.
        /// </summary>
        public byte SequenceIdForRetry { get; set; }

        public override void FromRawMessage(AMAP.Transport.RawMessage rawMessage)
        {
            // The payload must be exactly the two bytes of the packet number.
            if (rawMessage.PayloadLength != 2)
            {
                throw new ArgumentException("Illegal payload", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;
            // In machine byte order, so on a little-endian host the bytes 05 00 give packet 5.
            RetryStartingFromPacketNo = BitConverter.ToUInt16(rawMessage.Payload, 0);
        }

        public override AMAP.Transport.RawMessage ToRawMessage()
        {
            var payload = BitConverter.GetBytes(RetryStartingFromPacketNo);
            return new AMAP.Transport.RawMessage(SequenceIdForRetry, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }
    }
}
