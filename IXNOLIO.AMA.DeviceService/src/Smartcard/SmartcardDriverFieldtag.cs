using AMAP.Messages;

namespace IXNOLIO.AMA.DeviceService.smartcarddriver
{
    /// <summary>
    /// Tags of the minidriver's requests and of the replies to it, in the tag space of TLVs.
    /// </summary>
    internal enum SmartcardDriverFieldtag : byte
    {
        COMMAND = Tags.Command,
        RSA_4096_BLOB_PKCS8_ENCRYPTED_BY_EC_ENCRYPTION_KEY = Tags.WrappedKey,
        EC_PUBLIC_KEY_BLOB = Tags.PublicEccKey,
        RETURN_CODE = Tags.ErrorCode,
        CLEARTEXT_DATA = Tags.RsaPlaintext,
        SIGNATURE = Tags.Signature,
        FIDO2_RESPONSE = Tags.Fido2Payload
    }
}
