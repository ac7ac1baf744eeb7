/*
 * Builds the typed message for a reassembled raw message and fills it from that raw message. The
 * header type picks a class directly, except for EncryptedTaMessage. For that type the payload is
 * first parsed as a tagged value list, so that the byte under the Command tag can choose among the
 * tagged classes. Several commands, such as SignatureRequest, appear in both switches: the header
 * path gives the plain payload class, and the command path gives its tagged counterpart. An
 * unknown type or command throws ArgumentException before any message is filled.
 */
using System;
using AMAP.Transport;

namespace AMAP.Messages
{
    /// <summary>
    /// Turns a complete raw message into the message class named by its header type; an
    /// EncryptedTaMessage is picked by the command under tag 0 of its tagged values.
    /// </summary>
    public static class AmaMessageFactory
    {
        public static AmaMessage FromRawMessage(RawMessage rawMessage)
        {
            AmaMessage message = rawMessage.Header.Type == AmaMessageType.EncryptedTaMessage
                ? CreateForCommand(rawMessage)
                : Create(rawMessage.Header.Type);
            // For classes such as CertificateRequest, the constructor draws a new sequence id that
            // FromRawMessage then overwrites with the received one, so parsing still advances the
            // process-wide counter.
            message.FromRawMessage(rawMessage);
            return message;
        }

        private static AmaMessage Create(AmaMessageType type)
        {
            // Every case returns a new instance, so no message object is shared between calls.
            switch (type)
            {
                case AmaMessageType.State: return new StateMessage();
                case AmaMessageType.LoginWithCertificateRequest: return new LoginWithCertificateRequest();
                case AmaMessageType.LoginWithPasswordRequest: return new LoginWithPasswordRequest();
                case AmaMessageType.SignatureRequest: return new SignatureRequest();
                case AmaMessageType.SignatureResponse: return new SignatureResponse();
                case AmaMessageType.CertificateRequest: return new CertificateRequest();
                case AmaMessageType.CertificateResponse: return new CertificateResponse();
                case AmaMessageType.Error: return new ErrorMessage();
                case AmaMessageType.RetryRequest: return new RetryRequest();
                case AmaMessageType.LockRequest: return new LockRequest();
                case AmaMessageType.MachineName: return new MachineNameMessage();
                case AmaMessageType.Acknowledge: return new AcknowledgeMessage();
                case AmaMessageType.KeyExchangeRequest: return new KeyExchangeRequest();
                case AmaMessageType.KeyExchangeResponse: return new KeyExchangeResponse();
                case AmaMessageType.MovedRequest: return new MovedRequest();
                case AmaMessageType.StateRequest: return new StateRequest();
                case AmaMessageType.NonceRequest: return new NonceRequest();
                case AmaMessageType.NonceResponse: return new NonceResponse();
                case AmaMessageType.AuthenticationRequired: return new AuthenticationRequiredMessage();
                case AmaMessageType.Fido2Request: return new Fido2Request();
                case AmaMessageType.Fido2Response: return new Fido2Response();
                case AmaMessageType.UpnRequest: return new UpnRequest();
                case AmaMessageType.UpnResponse: return new UpnResponse();
                // Types reached only as commands, such as DecryptionRequest, are not listed here,
                // so they throw when they arrive as a header type.
                default: throw new ArgumentException($"Unknown message type {type}");
            }
        }

        private static AmaMessage CreateForCommand(RawMessage rawMessage)
        {
            var values = new TaggedValueList();
            // Parsing here only serves to read the command; the tagged values are dropped after
            // the switch.
            values.ParseByteArray(rawMessage.Payload);
            // The cast does not check the value, so a byte that names no enum member falls to the
            // default throw. So does one naming a type that is not a command, such as State.
            var command = (AmaMessageType?)values.GetByte((byte)TagDictionary.Tag.Command);

            switch (command)
            {
                case AmaMessageType.SignatureRequest: return new SignatureRequestWithTaggedValues();
                case AmaMessageType.SignatureResponse: return new SignatureResponseWithTaggedValues();
                case AmaMessageType.CertificateRequest: return new CertificateRequestWithTaggedValues();
                case AmaMessageType.CertificateResponse: return new CertificateResponseWithTaggedValues();
                case AmaMessageType.DecryptionRequest: return new DecryptionRequest();
                case AmaMessageType.DecryptionResponse: return new DecryptionResponse();
                case AmaMessageType.KeyImportKeyExchangeRequest: return new KeyImportKeyExchangeRequest();
                case AmaMessageType.KeyImportKeyExchangeResponse: return new KeyImportKeyExchangeResponse();
                case AmaMessageType.KeyImportRequest: return new KeyImportRequest();
                case AmaMessageType.KeyImportResponse: return new KeyImportResponse();
                case AmaMessageType.CertImportRequest: return new CertImportRequest();
                case AmaMessageType.CertImportResponse: return new CertImportResponse();
                case AmaMessageType.CertificateListRequest: return new CertificateListRequest();
                case AmaMessageType.CertificateListResponse: return new CertificateListResponse();
                case AmaMessageType.DeleteCertificateRequest: return new DeleteCertificateRequest();
                case AmaMessageType.DeleteCertificateResponse: return new DeleteCertificateResponse();
                default: throw new ArgumentException($"Unknown encrypted command {command}");
            }
        }
    }
}
