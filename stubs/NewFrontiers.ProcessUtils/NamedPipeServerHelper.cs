// Stand-in for the maker's NewFrontiers.ProcessUtils library (no registry serves it): only the
// members the product calls.
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace NewFrontiers.ProcessUtils
{
    /// <summary>
    /// Tells a pipe server which process is at the other end.
    /// </summary>
    public class NamedPipeServerHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(SafeHandle pipe, out uint clientProcessId);

        /// <summary>
        /// The name of the connected client's process, without ".exe"; null when it is unknown.
        /// </summary>
        public string GetCallingClientProcessName(NamedPipeServerStream pipeServer)
        {
            return GetNamedPipeClientProcessId(pipeServer.SafePipeHandle, out uint processId)
                ? Process.GetProcessById((int)processId).ProcessName
                : null;
        }
    }
}
