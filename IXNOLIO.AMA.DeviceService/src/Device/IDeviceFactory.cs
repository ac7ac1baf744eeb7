/*
 * Asynchronously produces an IAmaDevice for a transport connection on behalf of an IAmaClient.
 */
using System.Threading.Tasks;
using IXNOLIO.AMA.DeviceService.AmaClient;
using IXNOLIO.AMA.Transport.Connection;

namespace IXNOLIO.AMA.DeviceService.Device
{
    interface IDeviceFactory
    {
        Task<IAmaDevice> GetDevice(IConnection connection, IAmaClient client);
    }
}
