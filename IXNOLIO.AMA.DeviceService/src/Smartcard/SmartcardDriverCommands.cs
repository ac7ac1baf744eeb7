using AMAP.Messages;

namespace IXNOLIO.AMA.DeviceService.smartcarddriver
{
    /// <summary>
    /// The minidriver's commands, first byte of its COMMAND tag: the type of the phone request
    /// each one leads to.
    /// </summary>
    internal enum SmartcardDriverCommands : byte
    {
        SIGN = AmaMessageType.SignatureRequest,
        DECRYPT = AmaMessageType.DecryptionRequest,
        EXCHANGE_KEY_FOR_KEY_IMPORT = AmaMessageType.KeyImportKeyExchangeRequest,
        IMPORT_CERTIFICATE = AmaMessageType.CertImportRequest,
        DELETE_CERTIFICATE = AmaMessageType.DeleteCertificateRequest,
        IMPORT_KEY = AmaMessageType.KeyImportRequest,
        FIDO2 = AmaMessageType.Fido2Request
    }
}
