using AMAP.Messages;

namespace IXNOLIO.AMA.DeviceService.Smartcard
{
    /// <summary>
    /// Tags of the tagged value lists that the smart card minidriver and the key storage provider
    /// send; they share the tag space of the phone's messages (AMAP Tags).
    /// </summary>
    internal static class TLVs
    {
        public const byte CERTIFICATE_NAME = Tags.CertName;
        public const byte CERTIFICATE = Tags.Certificate;
        public const byte UPN = Tags.User;
        public const byte CALLING_PROCESS = Tags.ProcessName;
        public const byte PIN_NEEDED = Tags.PinNeeded;
        public const byte ECC_PUBLIC_KEY = Tags.PublicEccKey;
        public const byte SESSION_PIN = Tags.SessionPin;
        public const byte KEY_SPEC = Tags.KeySpec;
        public const byte WRAPPED_KEY = Tags.WrappedKey;
        public const byte RSA_MODULUS = Tags.RsaModulus;
        public const byte RSA_EXPONENT = Tags.RsaPubExp;
        public const byte CRYPTOGRAM = Tags.RsaCiphertext;
        public const byte DATA = Tags.HashDigest;
        public const byte HASH_ALGORITHM = Tags.HashAlgo;
        public const byte RSA_PADDING_ALGO = Tags.RsaPaddingAlgo;
        public const byte OAEP_LABEL = Tags.OaepLabel;
        public const byte PSS_SALT_LENGTH = Tags.PssSaltLen;
        public const byte FIDO2_PAYLOAD = Tags.Fido2Payload;
    }
}
