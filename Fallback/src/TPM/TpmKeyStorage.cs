/*
 * Implements IKeyStorage on the TPM through TpmAccess. CreateNewKeyPair creates a primary key and
 * a signing key protected by the given secret, keeps both handles in fields and returns the public
 * part as an RSACryptoServiceProvider. Sign uses the signing handle from the last CreateNewKeyPair
 * call on the same instance, so it must come after it. ChangeKeyAuth turns any TpmAccess exception
 * into false.
 */
using System;
using System.Security.Cryptography;
using Fallback.Util;
using NLog;
using Tpm2Lib;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Fallback.TPM
{
    internal class TpmKeyStorage : IKeyStorage
    {
        private TpmHandle keyHandle = null;
        private TpmHandle signingKeyHandle;
        private RSACryptoServiceProvider publicRsaKey = null;

        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        public RSACryptoServiceProvider CreateNewKeyPair(string upn, byte[] keyProtectionOtp)
        {
            // The primary key is created for each key pair: a handle belongs to the TPM connection
            // that TpmAccess.Initialize opened for this run.
            keyHandle = TpmAccess.CreateEccPrimaryKey();


            signingKeyHandle = TpmAccess.CreateSigningKey(keyHandle, upn, keyProtectionOtp, out TpmPublic tpmPublicKey);

            //Convert tpmPublicKey to publicRsaKey
            Log.Debug("Converting public key to RSACryptoServiceProvider...");
            publicRsaKey = ConvertTpmPublicKeyToRSACryptoServiceProvider(tpmPublicKey);
            Log.Debug("Public key successfully converted.");

            return publicRsaKey;
        }

        public byte[] Sign(byte[] dataToSign, string algorithm, string upn, byte[] keyProtectionOtp)
        {
            // signingKeyHandle is null until CreateNewKeyPair has run on this instance.
            return TpmAccess.Sign(signingKeyHandle, keyProtectionOtp, algorithm, dataToSign);
        }

        /// <summary>
        /// Looks up the fallback certificate by UPN in the LocalMachine store rather than asking
        /// the TPM.
        /// </summary>
        public X509Certificate2 GetCertificate(string upn)
        {
            return CertApiWrapper.GetExistingFallbackCertificate(upn);
        }

        /// <summary>
        /// Returns false instead of throwing; Fallback reads false as "leave the old secret in
        /// place".
        /// </summary>
        public bool ChangeKeyAuth(string upn, byte[] oldAuth, byte[] newAuth)
        {
            try
            {
                TpmAccess.ChangeKeyAuthentication(upn, oldAuth, newAuth);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not change the key authorization of " + upn);
                return false;
            }
        }

        internal RSACryptoServiceProvider GetPublicKey()
        {
            return publicRsaKey;
        }

        /// <summary>
        /// The modulus comes from the TPM public area's unique field, which must hold an RSA key or
        /// the cast throws. The exponent is fixed here rather than read from the public area.
        /// </summary>
        private RSACryptoServiceProvider ConvertTpmPublicKeyToRSACryptoServiceProvider(TpmPublic tpmPublic)
        {
            byte[] exponent = {0x01, 0x00, 0x01};
            byte[] modulus = ((Tpm2bPublicKeyRsa)tpmPublic.unique).buffer;

            var rsaParameters = new RSAParameters()
            {
                Exponent = exponent,
                Modulus = modulus
            };

            var rsaCsp = new RSACryptoServiceProvider();
            rsaCsp.ImportParameters(rsaParameters);

            return rsaCsp;
        }
    }
}
