/*
 * Holds packet framing sizes and the text encoding used by the protocol.
 */
using System.Text;

namespace AMAP
{
    public class Options
    {
        /// <summary>
        /// With a 20-byte packet, the first packet carries 20 − 6 = 14 payload bytes and each later
        /// packet 20 − 3 = 17.
        /// </summary>
        public const int MAX_PACKET_SIZE = 20;
        public const int HEADER_FIRST_PACKET = 6;
        public const int HEADER_PACKET = 3;

        public static Encoding Encoding()
        {
            return System.Text.Encoding.UTF8;
        }
    }
}
