/*
 * Product naming constants used across the service; RegKey and LogDir equal ProductName, so
 * changing ProductName changes both.
 */
namespace IXNOLIO.AMA.DeviceService.Properties
{
    internal class Branding
    {
        public const string ProductName = "ElreVo VIRTUAL";
        public const string RegKey = ProductName;
        public const string LogDir = ProductName;
        public const string EventSource = "ElreVo VIRTUAL BLEService";
        public const string ServiceName = "AIRIDBLESERVICE";
        public const string ServiceDisplayName = "ElreVo VIRTUAL BLE-Service";
        public const string KspName = "ElreVo VIRTUAL Key Storage Provider";
    }
}
