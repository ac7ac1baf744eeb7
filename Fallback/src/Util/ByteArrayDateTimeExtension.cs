/*
 * Converts a 16-byte SystemTime buffer to a DateTime; any other length throws ArgumentException.
 */
using System;

namespace Fallback.Util
{
    public static class ByteArrayDateTimeExtension
    {
        public static DateTime ToDateTime(this byte[] systimeBytes)
        {
            if (systimeBytes.Length != 16)
            {
                throw new ArgumentException();
            }

            return (DateTime)new SystemTime(systimeBytes);
        }
    }
}
