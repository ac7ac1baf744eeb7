using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace IXNOLIO.AMA.DeviceService.IPC.Client
{
    /// <summary>
    /// Writes one message per call to a named pipe on this machine. A pipe without a server is
    /// no error: the send just reports false.
    /// </summary>
    internal class PipeClient : IPipeClient
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Milliseconds to wait for a free server instance.
        /// </summary>
        private const int ConnectTimeout = 1000;

        private readonly string pipeName;

        public PipeClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public async Task<bool> SendAsync(byte[] data)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
                {
                    await pipe.ConnectAsync(ConnectTimeout);
                    await pipe.WriteAsync(data, 0, data.Length);
                    pipe.Flush();
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Debug($"Could not send to pipe '{pipeName}': {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// True when a server has created the pipe.
        /// </summary>
        public bool IsAvailable()
        {
            try
            {
                return Directory.GetFiles(@"\\.\pipe\").Any(path => string.Equals(Path.GetFileName(path), pipeName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                Log.Debug($"Could not look for pipe '{pipeName}': {e.Message}");
                return false;
            }
        }
    }
}
