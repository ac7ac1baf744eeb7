using AmaUtils;
using NLog;
using System;
using System.IO.Pipes;
using System.Text;

namespace SystrayGUI.IPC
{
    /// <summary>
    /// Sends the tray program's text commands to the service over its systray pipe.
    /// </summary>
    public static class PipeClient
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The pipe the service serves for the tray program.
        /// </summary>
        private const string ServicePipeName = "ixnolioSystrayServicePipe";

        /// <summary>
        /// How long to wait for the service's pipe before it counts as unreachable.
        /// </summary>
        private const int ConnectTimeoutMs = 2000;

        /// <summary>
        /// Sends the command in UTF-8 and returns the service's UTF-8 reply, read until the service
        /// closes the pipe, or null when the service cannot be reached.
        /// </summary>
        public static string SendToBleService(string command)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", ServicePipeName, PipeDirection.InOut))
                {
                    pipe.Connect(ConnectTimeoutMs);
                    var data = Encoding.UTF8.GetBytes(command);
                    pipe.Write(data, 0, data.Length);
                    return Encoding.UTF8.GetString(StreamUtils.ReadStreamCompleteAsbytes(pipe));
                }
            }
            catch (Exception e)
            {
                Log.Warn("Could not send '" + command + "' to the service: " + e.Message);
                return null;
            }
        }
    }
}
