/*
 * Listens on a named pipe and hands each connected client to a callback. Listen stores the pipe
 * name and callback, then creates a NamedPipeServerStream whose access rules depend on the chosen
 * Permissions, and starts an asynchronous wait on it. When a client connects,
 * WaitForConnectionCallBack first creates and arms the next server (unless Stop has set the flag),
 * then completes the connection, gets the calling process name and awaits the callback with a
 * wrapper around the connected stream. Only one server is waiting at a time, and each connected
 * stream is disposed once its callback task finishes.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;

namespace IXNOLIO.AMA.DeviceService.IPC.Server
{
    /// <summary>
    /// Handles the <see cref="NamedPipeServerStream"/> actually connections by pipe-clients
    /// </summary>
    internal class PipeServerInstance
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Listen before the first server exists, so it is always assigned by the time a
        /// connection completes.
        /// </summary>
        private Func<PipeStreamWrapper, string, Task> callback;
        /// <summary>
        /// Read only when a connection completes, so setting it stops the next successor from being
        /// created but leaves the server already waiting in place.
        /// </summary>
        private bool stopped;
        /// <summary>
        /// Decides in CreatePipeServer whether authenticated users get no rule, ReadWrite or
        /// FullControl.
        /// </summary>
        private readonly Permissions permissions;
        private readonly NewFrontiers.ProcessUtils.NamedPipeServerHelper serverHelper;

        /// <summary>
        /// Instantiates a new PipeServerInstance
        /// </summary>
        public PipeServerInstance(Permissions permissions = Permissions.UserReadWrite)
        {
            serverHelper = new NewFrontiers.ProcessUtils.NamedPipeServerHelper();
            this.permissions = permissions;
        }

        /// <summary>
        /// CreatePipeServer uses this for every server it creates, so it must be set before the
        /// first one; Listen assigns it first.
        /// </summary>
        public string PipeName { get; set; }

        /// <summary>
        /// Establishes a new <see cref="NamedPipeServerStream"/> and waits for connections
        /// </summary>
        /// <param name="pipeName">the name of the pipe</param>
        /// <param name="callbackAction">the action to execute when a client connects</param>
        public void Listen(string pipeName, Func<PipeStreamWrapper, string, Task> callbackAction)
        {
            PipeName = pipeName;
            callback = callbackAction;

            // An exception while creating or arming the first server is logged at debug level and
            // swallowed, so Listen returns with nothing listening and the caller is not told.
            try
            {
                var server = CreatePipeServer();
                server.BeginWaitForConnection(WaitForConnectionCallBack, server);
            }
            catch (Exception e)
            {
                Log.Debug("Pipeclient did not disconnect properly " + e.Message);
            }
        }

        /// <summary>
        /// Stops the <see cref="NamedPipeServerStream"/>
        /// </summary>
        public void Stop()
        {
            stopped = true;
        }

        /// <summary>
        /// Being async void, no exception can reach a caller, so the outer catch is the only place
        /// failures from this connection are seen.
        /// </summary>
        private async void WaitForConnectionCallBack(IAsyncResult iar)
        {
            try
            {
                var server = (NamedPipeServerStream) iar.AsyncState;
                // The using spans the awaited callback, so the connected stream stays open until
                // the callback's task completes and is then disposed.
                using (var tmpServer = server)
                {
                    // The successor is armed before EndWaitForConnection, so another client can
                    // connect while this one is served, and it is still armed if ending this
                    // connection throws.
                    if (!stopped)
                    {
                        server = CreatePipeServer();
                        server.BeginWaitForConnection(WaitForConnectionCallBack, server);
                    }
                    tmpServer.EndWaitForConnection(iar);

                    var processName = serverHelper.GetCallingClientProcessName(tmpServer);
                    
                    Log.Debug("Process calling is '" + processName + "'");
                    
                    // The callback also receives the process name found above, which is logged at
                    // debug level first.
                    await callback.Invoke(new PipeStreamWrapper(tmpServer), processName);
                }
            }
            catch(Exception e)
            {
                // Catches failures from EndWaitForConnection, the process-name lookup and the
                // callback alike; the using has already disposed the stream by the time this runs.
                Log.Debug("Something went wrong with the callback: " + e.Message + ", " + e.StackTrace);
            }
        }

        private NamedPipeServerStream CreatePipeServer()
        {
            // The rules are rebuilt for every server, so all instances sharing the pipe name get
            // the same access control.
            var pipeSecurity = new PipeSecurity();

            // Allow LocalSystem full control of the pipe
            var sidLocalSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var lsRule = new PipeAccessRule(sidLocalSystem, PipeAccessRights.FullControl, AccessControlType.Allow);

            var sidUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            var userRule = new PipeAccessRule(sidUsers, permissions == Permissions.UserFullAccess ? PipeAccessRights.FullControl : PipeAccessRights.ReadWrite, AccessControlType.Allow);

            var sidNetwork = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
            // Network logons are denied full control; a matching deny entry outweighs the allow
            // rules, so remote clients are refused even when they are authenticated users.
            var networkRule = new PipeAccessRule(sidNetwork, PipeAccessRights.FullControl, AccessControlType.Deny);

            // If adding a rule fails it is logged and the pipe is still created with whatever
            // rules were added before the failure.
            try
            {
                pipeSecurity.AddAccessRule(lsRule);
                pipeSecurity.AddAccessRule(networkRule);
                if (permissions != Permissions.SystemOnly)
                {
                    pipeSecurity.AddAccessRule(userRule);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error on adding access rules to pipe! " + ex.Message);
            }
            
            // MaxAllowedServerInstances lets each re-armed successor share the name, and
            // PipeOptions.Asynchronous is what BeginWaitForConnection relies on.
            return new NamedPipeServerStream(PipeName,
                                         PipeDirection.InOut,
                                         NamedPipeServerStream.MaxAllowedServerInstances,
                                         PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity,
                                         HandleInheritability.None, PipeAccessRights.ChangePermissions);
        }

        #region Enumerations

        /// <summary>
        /// SystemOnly adds no user rule, UserReadWrite gives authenticated users ReadWrite,
        /// UserFullAccess gives them FullControl.
        /// </summary>
        public enum Permissions
        {
            SystemOnly,
            UserReadWrite,
            UserFullAccess
        }

        #endregion
    }
}
