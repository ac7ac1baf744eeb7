/*
 * Wraps a pipe stream as whole-message reads and writes, plus the connected client's user name.
 */
using System.IO.Pipes;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    interface IPipeStreamWrapper
    {
        byte[] ReadAll();
        void Write(byte[] data);
        string GetClientUserName();
    }
}
