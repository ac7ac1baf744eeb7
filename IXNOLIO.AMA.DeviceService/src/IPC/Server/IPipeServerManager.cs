/*
 * StartInstance opens a named pipe with a systemOnly flag and an async callback taking the stream
 * wrapper and a string; Stop ends it.
 */
using System;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    interface IPipeServerManager
    {
        void StartInstance(string pipeName, bool systemOnly, Func<IPipeStreamWrapper, string, Task> callback);
        void Stop();
    }
}
