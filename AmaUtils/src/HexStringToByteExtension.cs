/*
 * Parses hex text two characters at a time into bytes, so "0AFF" becomes {0x0A, 0xFF}; this
 * reverses ToHex.
 */
using System;

namespace AmaUtils
{
    public static class HexStringToByteExtension
    {
        public static byte[] ToByteArray(this string hexString)
        {
            byte[] bytes = new byte[(hexString.Length) / 2];
            for (int i = 0; i < hexString.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }

            return bytes;
        }
    }
}
