/*
 * Builds and parses a tag-length-value byte encoding: a 0xFF marker, then entries made of one tag
 * byte, a two-byte little-endian length and the value bytes. Values are held in a dictionary keyed
 * by tag, so each tag appears at most once, and a later add or a duplicate tag in parsed input
 * replaces the earlier value. Typed add and get helpers wrap the stored bytes, and the getters
 * return null when the tag is absent.
 */
using System;
using System.Collections.Generic;

namespace AMAP.Messages
{
    public class TaggedValueList
    {
        internal const byte MARKER_BYTE = 0xFF;
        private const int TAG_AND_LENGTH_BYTES = 3; //TAG = 1, LENGTH = 2

        private readonly Dictionary<byte, byte[]> items = new Dictionary<byte, byte[]>();

        public bool Contains(byte tag)
        {
            return items.ContainsKey(tag);
        }

        public void AddUtf8String(byte tag, string str)
        {
            // A null input is skipped, not stored, so any earlier value for the same tag is kept.
            if (str == null)
                return;
            items[tag] = System.Text.Encoding.UTF8.GetBytes(str);
        }

        public string GetUtf8String(byte tag)
        {
            if (items.ContainsKey(tag))
                return System.Text.Encoding.UTF8.GetString(items[tag]);
            return null;
        }

        public void AddBytes(byte tag, byte[] bytes)
        {
            if (bytes == null)
                return;
            // The caller's array itself is stored, not a copy, so later changes to it show up in
            // ToByteArray.
            items[tag] = bytes;
        }

        public byte[] GetBytes(byte tag)
        {
            if (items.ContainsKey(tag))
                return items[tag];
            return null;
        }

        public void AddByte(byte tag, byte value)
        {
            items[tag] = new byte[] { value };
        }

        public byte? GetByte(byte tag)
        {
            // A value that is present but not exactly one byte long also gives null.
            if (items.ContainsKey(tag) && items[tag].Length == 1)
                return items[tag][0];
            return null;
        }

        public void ParseByteArray(byte[] encoded)
        {
            if (encoded == null || encoded.Length == 0 || encoded[0] != MARKER_BYTE)
            {
                throw new ArgumentException("empty array or missing MARKER_BYTE", "encoded");
            }

            int cursor = 1; //start right after the marker

            while (cursor < encoded.Length)
            {
                // Tag and length need three bytes before they are read; for example, FF 01 00
                // throws here because 1 + 3 > 3.
                if (cursor + TAG_AND_LENGTH_BYTES > encoded.Length)
                {
                    throw new ArgumentException("remaining array too short for tag and length bytes");
                }

                byte tag = encoded[cursor++];

                UInt16 length = (UInt16)encoded[cursor++];
                // Low byte first: the bytes 05 01 give a length of 5 + (1 << 8) = 261.
                length += (UInt16)(encoded[cursor++] << 8);

                if (cursor + length > encoded.Length)
                {
                    throw new ArgumentException("value is longer than remaining array", "encoded");
                }
                else
                {
                    byte[] value = new byte[length];
                    Array.Copy(encoded, cursor, value, 0, length);
                    cursor += length;

                    AddBytes(tag, value);
                }
            }
        }

        public byte[] ToByteArray()
        {
            var list = new List<byte>();

            list.Add(MARKER_BYTE);

            foreach (var keyValue in items)
            {
                byte tag = keyValue.Key;
                byte[] value = keyValue.Value;

                list.Add(tag);
                list.Add((byte)(value.Length));
                list.Add((byte)(value.Length >> 8));
                list.AddRange(value);
            }

            return list.ToArray();
        }
    }
}
