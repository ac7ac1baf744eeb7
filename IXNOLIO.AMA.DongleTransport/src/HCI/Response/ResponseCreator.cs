/*
 * Turns a raw reply (class code, method code and payload) into a typed response. Only two
 * class/method pairs are recognised, and both are parsed from the same three-byte layout.
 */
using System;
using AmaUtils;

namespace IXNOLIO.AMA.DongleTransport.HCI.Response
{
    class ResponseCreator
    {
        /// <summary>
        /// Returns null for any pair other than 0x03/0 (connection) or 0x04/0x06 (attribute write),
        /// including a known class with another method code, so callers must check for null.
        /// </summary>
        public static IHciResponse CreateResponse(ushort classCode, ushort methodCode, byte[] data)
        {
            IHciResponse response = null;
            switch (classCode)
            {
                case 0x03:
                    if (methodCode == 0)
                    {
                        response = CreateConnectionResponse(data);
                    }
                    break;
                case 0x04:
                    if (methodCode == 0x06)
                    {
                        response = CreateWriteAttributeResponse(data);
                    }
                    break;
            }
            return response;
        }

        private static ConnectionResponse CreateConnectionResponse(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            // The two reads run left to right as array elements, so the second byte lands at index
            // 1. BitConverter follows machine byte order, so on little-endian hardware the data
            // {0x01, 0x34, 0x12} gives handle 1 and Result 0x1234.
            ushort result = BitConverter.ToUInt16(new []{ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position)}, 0);

            ConnectionResponse connectionResponse = new ConnectionResponse
            {
                ConnectionHandle = connectionHandle,
                Result = result
            };
            return connectionResponse;
        }

        private static WriteAttributeResponse CreateWriteAttributeResponse(byte[] data)
        {
            int position = 0;
            var connectionHandle = ByteDataUtils.ReadSinglebyte(data, ref position);
            ushort result = BitConverter.ToUInt16(new[] { ByteDataUtils.ReadSinglebyte(data, ref position), ByteDataUtils.ReadSinglebyte(data, ref position) }, 0);

            WriteAttributeResponse writeAttributeResponse = new WriteAttributeResponse
            {
                ConnectionHandle = connectionHandle,
                Result = result
            };
            return writeAttributeResponse;
        }
    }
}
