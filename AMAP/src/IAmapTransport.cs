/*
 * Byte-level transport contract: sends raw byte arrays and exposes a settable raw-data delegate.
 */
using System.Threading.Tasks;

namespace AMAP
{
    public interface IAmapTransport
    {

        AmapDelegates.RawDataDelegate DataDelegate { get; set; }

        Task SendAsync(byte[] rawData);

    }
}
