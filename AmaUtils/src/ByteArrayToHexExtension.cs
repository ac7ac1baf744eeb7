/*
 * Formats bytes as uppercase hex with no separators, so {0x0A, 0xFF} becomes "0AFF".
 */
using System;

namespace AmaUtils
{

    public static class ByteArrayToHexExtension
    {
        public static string ToHex(this byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }
    }
}
