/*
 * Holds the sequence id, message type and payload length of a message.
 */
using System;
using AMAP.Messages;

namespace AMAP.Transport
{
    public class MessageHeader
    {
        public MessageHeader(byte sequenceId, byte type, UInt16 length)
        {
            SequenceId = sequenceId;
            // The byte is cast without checking, so a value with no named enum member is kept as
            // that number.
            Type = (AmaMessageType) type;
            Length = length;
        }

        public AmaMessageType Type { get; }

        public UInt16 Length { get; }

        public byte SequenceId { get; }
    }
}
