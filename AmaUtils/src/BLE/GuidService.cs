using System;

namespace AmaUtils.BLE
{
    /// <summary>
    /// The Bluetooth LE UUIDs of the AMA service. A phone advertises a 128-bit service UUID made of
    /// a 24-character prefix (scan, keep-alive, or the system UUID when pairing) followed by its
    /// 12 hex digits of device id; the parsers cut the UUID at character 24.
    /// </summary>
    public class GuidService
    {
        private const string ScanGuidPrefix = "c1ec8e11-7a10-405a-a429-";
        private const string KeepAliveGuidPrefix = "c1ec8e22-7a10-405a-a429-";
        private static readonly Guid AmaServiceGuid = new Guid("c1ec8e66-7a10-405a-a429-c195b15650f5");

        private static readonly GuidService Instance = new GuidService();

        private GuidService()
        {
        }

        public static GuidService GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Prefix of the UUID a phone advertises while it offers the service to this PC.
        /// </summary>
        public string ScanGuidAsString()
        {
            return ScanGuidPrefix;
        }

        /// <summary>
        /// Prefix of the UUID a connected phone advertises to show it is still there.
        /// </summary>
        public string KeepAliveGuidAsString()
        {
            return KeepAliveGuidPrefix;
        }

        /// <summary>
        /// The GATT service holding the send and receive characteristics.
        /// </summary>
        public Guid ServiceGuid()
        {
            return AmaServiceGuid;
        }
    }
}
