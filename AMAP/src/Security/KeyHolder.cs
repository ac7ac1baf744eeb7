/*
 * Pairs a key with the time it was stored and turns the pair into bytes with the binary formatter.
 */
using System;

namespace AMAP.Security
{
    /// <summary>
    /// Serializable is required for BinaryFormatter to accept this type.
    /// </summary>
    [Serializable]
    internal class KeyHolder
    {
        public DateTime StorageTime { get; set; }

        public byte[] Key { get; set; }

        public byte[] Serialize()
        {
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                bf.Serialize(ms, this);
                return ms.ToArray();
            }
        }
    }
}
