using System.Threading.Tasks;
using IXNOLIO.AMA.DeviceService.AmaClient;
using IXNOLIO.AMA.Transport.Connection;

namespace IXNOLIO.AMA.DeviceService.Device
{
    /// <summary>
    /// Creates the AmaDevice for a detected connection and connects it.
    /// </summary>
    internal class DeviceFactory : IDeviceFactory
    {
        public Task<IAmaDevice> GetDevice(IConnection connection, IAmaClient client)
        {
            return AmaDevice.CreateAsync(connection, client);
        }
    }
}
