/*
 * A factory hands out a client per pipe name; each client reports whether it is available and
 * sends bytes, returning a bool task.
 */
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService.IPC.Client
{
    public interface IPipeClient
    {
        Task<bool> SendAsync(byte[] data);

        bool IsAvailable();
    }

    public interface IPipeClientFactory
    {
        IPipeClient GetClientForPipe(string pipeName);
    }
}
