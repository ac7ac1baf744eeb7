/*
 * Base for commands that share one outer message Type and differ only by a Command tag inside the
 * payload. Reading takes the header fields and then hands the parsed tag list to the subclass's
 * FromTaggedValues. Writing asks the subclass for its tags, appends the Command tag and frames the
 * bytes.
 */
using System;
using AMAP.Crypto;
using AMAP.Transport;

namespace AMAP.Messages
{
    public abstract class EncryptedTaMessage : AmaMessage
    {
        public EncryptedTaMessage()
        {
            Type = AmaMessageType.EncryptedTaMessage;
        }

        public AmaMessageType Command { get; set; }

        public override void FromRawMessage(RawMessage rawMessage)
        {
            SequenceId = rawMessage.Header.SequenceId;
            // Command is not read back from the payload here, so it keeps the value set by the
            // subclass constructor.
            Type = rawMessage.Header.Type;

            var values = new TaggedValueList();
            values.ParseByteArray(rawMessage.Payload);
            FromTaggedValues(values);
        }

        public override RawMessage ToRawMessage()
        {
            var taggedValues = ToTaggedValues();
            // The Command tag is added after the subclass values, so it is last in the payload.
            taggedValues.AddByte((byte)TagDictionary.Tag.Command, (byte)Command);
            var payload = taggedValues.ToByteArray();
            // Convert.ToUInt16 throws OverflowException if the payload is longer than 65535 bytes.
            return new RawMessage(SequenceId, (byte)Type, Convert.ToUInt16(payload.Length))
            { Payload = payload };
        }

        public abstract void FromTaggedValues(TaggedValueList taggedValues);
        public abstract TaggedValueList ToTaggedValues();
    }
}
