/*
 * Gives the wire tag bytes from Tags the names the message classes use. Because the enum is
 * byte-based, a cast yields the byte written to and read from tagged value lists.
 */
namespace AMAP.Messages
{
    /// <summary>
    /// The tag bytes of Tags under the names the message classes use.
    /// </summary>
    public static class TagDictionary
    {
        public enum Tag : byte
        {
            Command = Tags.Command,
            CertName = Tags.CertName,
            Certificate = Tags.Certificate,
            /// <summary>
            /// Several names differ from their Tags constant, such as Upn for User,
            /// UserInteractionRequired for PinNeeded and HashLength for PssSaltLen. Changing a
            /// value here changes the tag every message class sends and expects.
            /// </summary>
            Upn = Tags.User,
            ProcessName = Tags.ProcessName,
            UserInteractionRequired = Tags.PinNeeded,
            PubKey = Tags.PublicEccKey,
            KeySpec = Tags.KeySpec,
            WrappedKey = Tags.WrappedKey,
            RsaModulus = Tags.RsaModulus,
            RsaExponent = Tags.RsaPubExp,
            Ciphertext = Tags.RsaCiphertext,
            Plaintext = Tags.RsaPlaintext,
            Hash = Tags.HashDigest,
            HashAlgo = Tags.HashAlgo,
            Signature = Tags.Signature,
            RsaPaddingAlgo = Tags.RsaPaddingAlgo,
            OaepLabel = Tags.OaepLabel,
            IsAmaCert = Tags.IsAmaCert,
            CacheVersion = Tags.CacheVersion,
            CertificateList = Tags.CertificateList,
            NonceReqId = Tags.Nonce,
            HashLength = Tags.PssSaltLen,
            FidoData = Tags.Fido2Payload
        }
    }
}
