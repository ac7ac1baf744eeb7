/*
 * Wraps the platform data-protection API as byte-array extension methods, with optional string
 * entropy and a scope that defaults to the current user. Unprotect needs the same entropy and
 * scope that Protect used.
 */
using System.Security.Cryptography;
using System.Text;

namespace AMAP.Security
{
    public static class DataProtectionExtension
    {
        public static byte[] Protect(
            this byte[] clearBytes,
            string optionalEntropy = null,
            DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            // Null or empty input returns an empty array without calling the protection API.
            if (clearBytes == null || clearBytes.Length == 0)
            {
                return new byte[] { };
            }

            // An empty entropy string is treated like no entropy, so "" and null give
            // interchangeable results.
            byte[] optionalEntropyBytes =
                string.IsNullOrEmpty(optionalEntropy) ? null : Encoding.UTF8.GetBytes(optionalEntropy);

            return ProtectedData.Protect(clearBytes, optionalEntropyBytes, scope);
        }

        public static byte[] Unprotect(
            this byte[] encryptedBytes,
            string optionalEntropy = null,
            DataProtectionScope scope = DataProtectionScope.CurrentUser)
        {
            if (encryptedBytes == null || encryptedBytes.Length == 0)
            {
                return new byte[] { };
            }

            byte[] optionalEntropyBytes =
                string.IsNullOrEmpty(optionalEntropy) ? null : Encoding.UTF8.GetBytes(optionalEntropy);

            return ProtectedData.Unprotect(encryptedBytes, optionalEntropyBytes, scope);
        }
    }
}
