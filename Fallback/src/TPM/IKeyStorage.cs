/*
 * Declares key storage keyed by UPN: creating an RSA key pair, signing, fetching the certificate
 * and changing key authorization from old to new bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Fallback.TPM
{
    public interface IKeyStorage
    {
        RSACryptoServiceProvider CreateNewKeyPair(string upn, byte[] keyProtectionOtp);

        byte[] Sign(byte[] dataToSign, string algorithm, string upn, byte[] keyProtectionOtp);

        X509Certificate2 GetCertificate(string upn);

        bool ChangeKeyAuth(string upn, byte[] oldAuth, byte[] newAuth);
    }
}
