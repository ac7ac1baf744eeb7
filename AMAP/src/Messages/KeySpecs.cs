/*
 * Byte constants for key specifications, numbered 1 to 8: two key usages, then ECDSA and ECDHE on
 * the P-256, P-384 and P-521 curves.
 */
namespace AMAP.Messages
{
    public struct KeySpecs
    {
        public const byte AT_KEYEXCHANGE = 1;
        public const byte AT_SIGNATURE = 2;

        public const byte AT_ECDSA_P256 = 3;
        public const byte AT_ECDSA_P384 = 4;
        public const byte AT_ECDSA_P521 = 5;

        public const byte AT_ECDHE_P256 = 6;
        public const byte AT_ECDHE_P384 = 7;
        public const byte AT_ECDHE_P521 = 8;
    }
}
