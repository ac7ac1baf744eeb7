using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    /// <summary>
    /// Implements the <see cref="IPipeServerManager"/> interface to handle multiple pipe servers at the same time.
    /// </summary>
    internal class PipeServerManager : IPipeServerManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Only marks pipe names already started; list access is not synchronised.
        /// </summary>
        private readonly List<PipeServerInstance> serverInstances = new List<PipeServerInstance>();
        private readonly IPipeCryptor pipeCryptor;

        /// <summary>
        /// Instantiates a new pipe server manager
        /// </summary>
        /// <param name="pipeCryptor">encryption/decryption of pipe content</param>
        public PipeServerManager(IPipeCryptor pipeCryptor)
        {
            this.pipeCryptor = pipeCryptor;
            // A new key is written on every construction, so pipe clients must read the current
            // secret.
            this.pipeCryptor.CreatePipeKey();
        }

        /// <summary>
        /// Will start a new pipe server instance
        /// </summary>
        /// <param name="pipeName">the name of the new pipe-server</param>
        /// <param name="systemOnly">if we do not allow normal clients access to the pipe</param>
        /// <param name="callback">the callback method to call when a new client connects</param>
        public void StartInstance(string pipeName, bool systemOnly, Func<IPipeStreamWrapper, string, Task> callback)
        {
            // A second start for the same name is ignored, even if the systemOnly flag differs.
            if (serverInstances.Where(instance => Equals(instance.PipeName, pipeName)).Any())
                return;
            
            Log.Trace("No pipeinstances for '" + pipeName + "' so I will start a new one...");
            // Clients get read and write at most; UserFullAccess is never chosen here.
            var instance = new PipeServerInstance(systemOnly ? PipeServerInstance.Permissions.SystemOnly : PipeServerInstance.Permissions.UserReadWrite);
            instance.Listen(pipeName, callback);
            serverInstances.Add(instance);
        }

        ///<summary>
        ///Will stop all running pipe servers
        ///</summary>
        public void Stop()
        {
            foreach (var instance in serverInstances)
            {
                instance.Stop();
            }
            // After clearing, the same names can be started again while old listeners may still be
            // waiting.
            serverInstances.Clear();
        }
    }
}
