/*
 * Checks a BLE scan response for known hex markers in its hex-encoded data, and either builds an
 * AmaAdvertisement from it or returns null. Scan, pairing and keep-alive advertisements get a
 * DeviceId taken from a fixed position near the end of the raw bytes. iOS background
 * advertisements get an OverflowData slice that starts at a fixed marker instead. The scan and
 * keep-alive markers are computed once, in the static constructor, from GuidService. The pairing
 * marker is read from SystemConfiguration again on every check.
 */
using System;
using System.Linq;
using IXNOLIO.AMA.DongleTransport.HCI.Event;
using IXNOLIO.AMA.Transport.Advertisements;
using AmaUtils;
using AmaUtils.BLE;


namespace IXNOLIO.AMA.DongleTransport.Advertisements
{
    internal class AmaAdvertisement : IAmaAdvertisement
    {
        private const string IOS_OVERFLOW_AREA = "FF4C0001";
        private const int IOS_OVERFLOW_LENGTH = 40;
        
        private static readonly string ScanServiceGuid;
        private static readonly string KeepAliveServiceGuid;

        public ulong BluetoothAddress { get; set; }
        
        public string DeviceId { get; set; }
        
        public string Data { get; set; }
        
        public string OverflowData { get; set; }
        
        public short Rssi { get; set; }
        
        
        /// <summary>
        /// Dashes are removed so the GUID string is pure hex. The Is...Advertisement checks then
        /// search Data for its byte-reversed form.
        /// </summary>
        static AmaAdvertisement()
        {
            ScanServiceGuid = ReverseHexString(GuidService.GetInstance().ScanGuidAsString().Replace("-", string.Empty));
            KeepAliveServiceGuid = ReverseHexString(GuidService.GetInstance().KeepAliveGuidAsString().Replace("-", string.Empty));
        }

        public static AmaAdvertisement FromScanResponse(ScanResponseEvent scanresponse)
        {
            // The sbyte cast reads the low eight bits of Rssi as signed, so a raw 0xC4 becomes
            // -60.
            var amaAdvertisement = new AmaAdvertisement
            {
                Rssi = (sbyte)scanresponse.Rssi,
                Data = scanresponse.GetData().ToHex(),
                BluetoothAddress = scanresponse.BluetoothAddress
            };

            // The iOS check runs first and returns early, so such an advertisement never gets a
            // DeviceId.
            if (amaAdvertisement.IsIosBackgroundAdvertisement() && amaAdvertisement.Data != null)
            {
                var index = amaAdvertisement.Data.IndexOf(IOS_OVERFLOW_AREA, StringComparison.Ordinal);
                // OverflowData is the 40 characters from the marker on, marker included, and stays
                // null when Data is shorter. Example: a marker at index 10 needs a Data.Length of
                // at least 50 and yields Data[10..49].
                var desiredDataLength = index + IOS_OVERFLOW_LENGTH;
                if (amaAdvertisement.Data.Length >= desiredDataLength)
                {
                    amaAdvertisement.OverflowData = amaAdvertisement.Data.Substring(index, IOS_OVERFLOW_LENGTH);
                }

                return amaAdvertisement;
            }

            if (amaAdvertisement.IsAmaAdvertisement() || amaAdvertisement.IsPairingAdvertisement() ||
                amaAdvertisement.IsKeepAliveAdvertisement())
            {
                // DeviceId is the six raw bytes that start 16 bytes before the end, in reverse
                // order. With 31 bytes of data that is bytes 15 to 20, read back from 20 down to
                // 15.
                var index = scanresponse.GetData().Length - 16;
                var lastPayloadArray = scanresponse.GetData().SubArray(index, 6);
                Array.Reverse(lastPayloadArray); // reverse because it is arrived in reverse order

                var lastPartOfServicePayloadData = lastPayloadArray.ToHex().Trim();
                amaAdvertisement.DeviceId = lastPartOfServicePayloadData;

                return amaAdvertisement;
            }

            return null;
        }
        
        public virtual bool IsAmaScanAdvertisement()
        {
            return Data.Contains(ScanServiceGuid);
        }
        
        public virtual bool IsAmaAdvertisement()
        {
            return IsAmaScanAdvertisement() || IsPairingAdvertisement() || IsKeepAliveAdvertisement() || IsIosBackgroundAdvertisement();
        }

        public virtual bool IsPairingAdvertisement()
        {
            // The pairing marker is the system UUID's reversed string without its first 12
            // characters.
            return Data.Contains(SystemConfiguration.GetInstance().SystemUuidAsReverseString().Substring(12));
        }

        public virtual bool IsKeepAliveAdvertisement()
        {
            return Data.Contains(KeepAliveServiceGuid);
        }

        public virtual bool IsIosBackgroundAdvertisement()
        {
            // An index of 0 does not count, so only a marker after the first character qualifies.
            // Null Data gives null, which compares false.
            return Data?.IndexOf(IOS_OVERFLOW_AREA, StringComparison.Ordinal) > 0;
        }

        internal static string ReverseHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return string.Empty;
            }

            // Null or empty input gives an empty string. Otherwise the hex of bytes 0A 1B 2C comes
            // back as the hex of 2C 1B 0A.
            var byteArray = hex.ToByteArray();
            var reversedByteArray = byteArray.Reverse().ToArray();
            return reversedByteArray.ToHex();
        }
    }
}
