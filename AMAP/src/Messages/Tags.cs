/*
 * Field tags as byte constants, numbered without gaps from 0x00 to 0x1A, so each one is distinct.
 * Being bytes, they fit the tag parameter of TaggedValueList's add and get methods.
 */
namespace AMAP.Messages
{
    public struct Tags
    {
        /// <summary>
        /// Command is 0x00, so a zero tag byte is an ordinary entry for TaggedValueList, not a
        /// terminator.
        /// </summary>
        public const byte Command = 0x00;
        public const byte CertName = 0x01;
        public const byte Certificate = 0x02;
        public const byte User = 0x03;
        public const byte ProcessName = 0x04;
        public const byte PinNeeded = 0x05;
        public const byte PublicEccKey = 0x06;
        public const byte SessionPin = 0x07;
        public const byte KeySpec = 0x08;
        public const byte WrappedKey = 0x09;

        public const byte RsaModulus = 0x0A;
        public const byte RsaPubExp = 0x0B;
        public const byte RsaCiphertext = 0x0C;
        public const byte RsaPlaintext = 0x0D;

        public const byte HashDigest = 0x0E;
        public const byte HashAlgo = 0x0F;
        public const byte Signature = 0x10;
        public const byte RsaPaddingAlgo = 0x11;
        public const byte OaepLabel = 0x12;
        public const byte IsAmaCert = 0x13;
        public const byte CacheVersion = 0x14;
        public const byte CertificateList = 0x15;

        public const byte Nonce = 0x16;

        public const byte ErrorCode = 0x17;
        public const byte ErrorMessage = 0x18;

        public const byte PssSaltLen = 0x19;

        public const byte Fido2Payload = 0x1A;
    }
}
