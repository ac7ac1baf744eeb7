/*
 * Derives an AES key and an HMAC key from one shared secret and seals payloads so that any change
 * is caught before decryption. Encrypt draws a fresh random IV, encrypts, and appends an HMAC over
 * the IV plus the ciphertext. Decrypt recomputes that HMAC, rejects a mismatch, and only then
 * decrypts with the IV taken from the front. Both sides need instances built from the same secret.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace AMAP.Crypto
{
    /// <summary>
    /// Encrypts whole payloads with AES-256-CBC and authenticates them with HMAC-SHA256
    /// (encrypt-then-MAC). SHA-512 of the shared secret is split into the encryption key (first
    /// half) and the HMAC key (second half). Layout: IV (16) | ciphertext | HMAC (32).
    /// </summary>
    public class AuthenticatedCipher
    {
        private const int IvLength = 16;
        private const int MacLength = 32;

        private readonly byte[] encryptionKey;
        private readonly byte[] hmacKey;

        public AuthenticatedCipher(byte[] sharedSecret)
        {
            using (var sha = SHA512.Create())
            {
                // SHA-512 gives 64 bytes, so each half is exactly 32 bytes: the AES-256 key and
                // the HMAC-SHA256 key.
                byte[] keyMaterial = sha.ComputeHash(sharedSecret);
                encryptionKey = keyMaterial.Take(32).ToArray();
                hmacKey = keyMaterial.Skip(32).ToArray();
            }
        }

        public byte[] Encrypt(byte[] clearBytes)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.GenerateIV();
                byte[] cipherText;
                using (var encryptor = aes.CreateEncryptor())
                {
                    // With the default PKCS7 padding the ciphertext rounds up to a full 16-byte
                    // block, so 5 clear bytes give 16 and 16 give 32. The 5-byte case returns 16 +
                    // 16 + 32 = 64 bytes.
                    cipherText = encryptor.TransformFinalBlock(clearBytes, 0, clearBytes.Length);
                }

                byte[] ivAndCipherText = aes.IV.Concat(cipherText).ToArray();
                return ivAndCipherText.Concat(Mac(ivAndCipherText)).ToArray();
            }
        }

        /// <summary>
        /// Throws CryptographicException when the data was not made with the same key.
        /// </summary>
        public byte[] Decrypt(byte[] encryptedBytes)
        {
            if (encryptedBytes.Length < IvLength + MacLength)
            {
                throw new CryptographicException("Encrypted data too short");
            }

            byte[] ivAndCipherText = encryptedBytes.Take(encryptedBytes.Length - MacLength).ToArray();
            byte[] mac = encryptedBytes.Skip(ivAndCipherText.Length).ToArray();
            // Checking the MAC first means tampered or foreign data fails here, before the padding
            // check in decryption can run.
            byte[] expected = Mac(ivAndCipherText);
            if (!mac.SequenceEqual(expected))
            {
                throw new CryptographicException("Message authentication failed");
            }

            using (var aes = Aes.Create())
            {
                aes.Key = encryptionKey;
                aes.IV = ivAndCipherText.Take(IvLength).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(ivAndCipherText, IvLength, ivAndCipherText.Length - IvLength);
                }
            }
        }

        private byte[] Mac(byte[] data)
        {
            using (var hmac = new HMACSHA256(hmacKey))
            {
                return hmac.ComputeHash(data);
            }
        }
    }
}
