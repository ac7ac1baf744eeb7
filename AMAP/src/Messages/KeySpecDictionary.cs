namespace AMAP.Messages
{
    /// <summary>
    /// The key-type codes of KeySpecs under the names the message classes use.
    /// </summary>
    public static class KeySpecDictionary
    {
        public enum Value : byte
        {
            RsaKeyExchange = KeySpecs.AT_KEYEXCHANGE,
            RsaKeySignature = KeySpecs.AT_SIGNATURE
        }
    }
}
