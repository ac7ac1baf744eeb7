using System.Collections.Generic;

namespace IXNOLIO.AMA.NativeTransport.GATT
{
    /// <summary>
    /// Names the ATT protocol errors a GATT result reports (Bluetooth Core, Vol 3, Part F,
    /// 3.4.1.1).
    /// </summary>
    internal static class GattProtocolErrorParser
    {
        private static readonly Dictionary<byte, string> ErrorNames = new Dictionary<byte, string>
        {
            [0x01] = "InvalidHandle",
            [0x02] = "ReadNotPermitted",
            [0x03] = "WriteNotPermitted",
            [0x04] = "InvalidPdu",
            [0x05] = "InsufficientAuthentication",
            [0x06] = "RequestNotSupported",
            [0x07] = "InvalidOffset",
            [0x08] = "InsufficientAuthorization",
            [0x09] = "PrepareQueueFull",
            [0x0A] = "AttributeNotFound",
            [0x0B] = "AttributeNotLong",
            [0x0C] = "InsufficientEncryptionKeySize",
            [0x0D] = "InvalidAttributeValueLength",
            [0x0E] = "UnlikelyError",
            [0x0F] = "InsufficientEncryption",
            [0x10] = "UnsupportedGroupType",
            [0x11] = "InsufficientResources"
        };

        /// <summary>
        /// "None" when no protocol error was reported; codes without a name give their hex value.
        /// </summary>
        public static string GetErrorString(byte? protocolError)
        {
            if (protocolError == null)
            {
                return "None";
            }

            return ErrorNames.TryGetValue(protocolError.Value, out var name) ? name : $"0x{protocolError.Value:X2}";
        }
    }
}
