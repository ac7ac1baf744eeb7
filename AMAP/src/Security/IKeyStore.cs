namespace AMAP.Security
{
    public interface IKeyStore
    {
        /// <summary>
        /// Gets the MY public key for key exchange in an uncompressed format as base64 coded string.
        /// </summary>
        /// <returns>
        /// The MY public key for key exchange in an uncompressed format as base64 coded string.
        /// </returns>
        string GetDHPublicUncompressedAsBase64();

        /// <summary>
        /// Calculates and stores shared secret and extracts symmetric encryption key- and HMAC key-material of the shared secret.
        /// </summary>
        /// <param name="otherPartyBase64PubKeyStr">The other party's public key in an uncompressed format as base64 coded string.</param>
        /// <returns>The frist 4 bytes of the shared secret as hex string.</returns>
        string CalculateAndStoreSharedSecret(string otherPartyBase64PubKeyStr);

        /// <summary>
        /// Encrypts the specified bytes.
        /// </summary>
        /// <param name="clearBytes">The bytes.</param>
        /// <returns>Encrypted bytes.</returns>
        byte[] Encrypt(byte[] clearBytes);

        /// <summary>
        /// Decrypts the specified encrypted bytes.
        /// </summary>
        /// <param name="encryptedBytes">The encrypted bytes.</param>
        /// <returns>Decrypted bytes.</returns>
        byte[] Decrypt(byte[] encryptedBytes);

        /// <summary>
        /// Reports whether no key exchange has taken place yet.
        /// </summary>
        bool IsInitialKeyExchange();
        /// <summary>
        /// Reports whether the current key should be replaced by a new exchange.
        /// </summary>
        bool KeyRenewalRequired();

        /// <summary>
        /// Returns whether a key was removed.
        /// </summary>
        bool RemoveKey();
    }
}
