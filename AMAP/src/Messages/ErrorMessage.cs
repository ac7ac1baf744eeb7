/*
 * Represents an error reply with a code and a text. Incoming payloads come in two formats, chosen
 * by the first byte: a tagged list or plain legacy text. Outgoing messages are always written as a
 * tagged list. Setting SequenceIdToReferTo makes the outgoing header carry another message's
 * sequence id in place of this one's.
 */
using System;
using System.Text;
using AMAP.Crypto;
using AMAP.Transport;

namespace AMAP.Messages
{
    public class ErrorMessage : AmaMessage
    {
        public ErrorMessage()
        {
            Type = AmaMessageType.Error;
            SequenceId = GetUniqueSequenceId();
        }

        public string Code { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Set only by the SequenceIdToReferTo setter, so assigning any value, even 0, switches the
        /// outgoing id.
        /// </summary>
        private bool referToOtherMessage;
        private byte sequenceIdToReferTo;

        public byte SequenceIdToReferTo
        {
            get => sequenceIdToReferTo;
            set
            {
                referToOtherMessage = true;
                sequenceIdToReferTo = value;
            }
        }

        public override void FromRawMessage(RawMessage rawMessage)
        {
            // An empty payload is rejected first, so the Payload[0] check below never indexes an
            // empty array.
            if (rawMessage.PayloadLength == 0)
            {
                throw new ArgumentException("Empty error message", nameof(rawMessage));
            }

            SequenceId = rawMessage.Header.SequenceId;

            // A payload that begins with the marker byte is parsed as tags; any other first byte
            // is treated as legacy text.
            if (rawMessage.Payload[0] == TaggedValueList.MARKER_BYTE)
            {
                // Type length value error message
                var values = new TaggedValueList();
                values.ParseByteArray(rawMessage.Payload);
                Code = values.GetUtf8String(Tags.ErrorCode);
                Message = values.GetUtf8String(Tags.ErrorMessage);

                if (Code == null || Message == null)
                {
                    throw new ArgumentException("missing required values", nameof(rawMessage));
                }
            }
            else
            {
                // Legacy error message
                Code = "000000";
                // The legacy format has no code field, so a fixed code is used and the whole
                // payload becomes the message text.
                Message = Options.Encoding().GetString(rawMessage.Payload);
            }
        }

        public override RawMessage ToRawMessage()
        {
            // For example, after SequenceIdToReferTo = 7 the header carries 7, whatever SequenceId
            // holds.
            var sequenceIdToUse = referToOtherMessage ? SequenceIdToReferTo : SequenceId;

            var taggedValues = new TaggedValueList();
            taggedValues.AddUtf8String(Tags.ErrorCode, Code);
            taggedValues.AddUtf8String(Tags.ErrorMessage, Message);

            var payload = taggedValues.ToByteArray();

            // Convert.ToUInt16 throws OverflowException if the payload is longer than 65535 bytes.
            return new RawMessage(sequenceIdToUse, (byte)Type, Convert.ToUInt16(payload.Length)) { Payload = payload };
        }
    }
}
