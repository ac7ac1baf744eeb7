/*
 * Message type codes, cast to a byte when a message is turned into a RawMessage, as UpnRequest and
 * UpnResponse do with their Type.
 */
namespace AMAP.Messages
{
    public enum AmaMessageType
    {
        State = 0x1,

        LoginWithCertificateRequest = 0x2,
        LoginWithPasswordRequest = 0x3,

        SignatureRequest = 0x4,
        SignatureResponse = 0x5,

        CertificateRequest = 0x6,
        CertificateResponse = 0x7,

        Error = 0x8,

        RetryRequest = 0x9,

        /// <summary>
        /// 0x10 is 16 in decimal, so it follows the 0x0a–0x0f codes declared further down, not 9.
        /// </summary>
        LockRequest = 0x10,

        MachineName = 0x11,
        Acknowledge = 0x12,
        KeyExchangeRequest = 0x0a,
        KeyExchangeResponse = 0x0b,
        MovedRequest = 0x0c,
        StateRequest = 0x0d,
        /// <summary>
        /// Alias of StateRequest with the same value 0x0d, so the two cannot be told apart once
        /// parsed.
        /// </summary>
        ActualStateRequest = StateRequest,
        NonceRequest = 0x0e,
        NonceResponse = 0x0f,

        AuthenticationRequired = 0x13,

        DecryptionRequest = 0x14,
        DecryptionResponse = 0x15,

        KeyImportKeyExchangeRequest = 0x16,
        KeyImportKeyExchangeResponse = 0x17,

        CertImportRequest = 0x18,
        CertImportResponse = 0x19,

        CertificateListRequest = 0x1a,
        CertificateListResponse = 0x1b,

        DeleteCertificateRequest  = 0x1c,
        DeleteCertificateResponse = 0x1d,

        KeyImportRequest = 0x1e,
        KeyImportResponse = 0x1f,

        EncryptedTaMessage = 0x20,

        Fido2Request = 0x21,
        Fido2Response = 0x22,

        UpnRequest = 0x23,
        UpnResponse = 0x24
    }
}
