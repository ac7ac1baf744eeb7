using System;

namespace Fallback.Util
{
    /// <summary>
    /// A Win32 SYSTEMTIME: eight little-endian 16-bit fields (year, month, day of week, day, hour,
    /// minute, second, milliseconds). Converts to a DateTime of unspecified kind.
    /// </summary>
    public class SystemTime
    {
        private readonly ushort[] fields = new ushort[8];

        public SystemTime(byte[] systimeBytes)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = BitConverter.ToUInt16(systimeBytes, 2 * i);
            }
        }

        public static explicit operator DateTime(SystemTime time)
        {
            ushort[] f = time.fields;
            return new DateTime(f[0], f[1], f[3], f[4], f[5], f[6], f[7]);
        }
    }
}
