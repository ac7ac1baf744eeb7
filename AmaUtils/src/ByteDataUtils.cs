namespace AmaUtils
{
    /// <summary>
    /// Reads fields one by one from a received byte frame.
    /// </summary>
    public static class ByteDataUtils
    {
        /// <summary>
        /// Returns the byte at position and moves position on by one; past the end it throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static byte ReadSinglebyte(byte[] data, ref int position)
        {
            return data[position++];
        }
    }
}
