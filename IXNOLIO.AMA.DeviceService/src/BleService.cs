/*
 * Hosts the background service that links Bluetooth-paired devices to local clients through five
 * named pipes, and drives start, stop, suspend, resume and session changes. OnStart restores the
 * saved client state, starts the pipe servers, opens the status pipe, then starts Bluetooth target
 * detection. Each pipe callback reads one request, forwards it to AmaClient and writes back a
 * response. Suspend stops detection, the pipes and the connection, and HandleResume restarts them
 * once the Suspended flag shows they were stopped. Stop, fatal transport errors, unhandled
 * exceptions and console control events all save the client state through AmaClientState.Persist
 * before the process ends or is stopped.
 */
using AmaUtils;
using IXNOLIO.AMA.DeviceService.AmaClient;
using IXNOLIO.AMA.DeviceService.Device;
using IXNOLIO.AMA.DeviceService.IPC.Server;
using IXNOLIO.AMA.DeviceService.Smartcard;
using IXNOLIO.AMA.Transport;
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using NewFrontiers.ProcessUtils;
using IPipeClient = IXNOLIO.AMA.DeviceService.IPC.Client.IPipeClient;
using PipeClientFactory = IXNOLIO.AMA.DeviceService.IPC.Client.PipeClientFactory;
using System.Runtime.InteropServices;
using AMAP.Messages;
using System.IO;
using NLog;

namespace IXNOLIO.AMA.DeviceService
{
    /// <summary>
    /// The service object holds the shared AmaClient, TargetDetector and status pipe client that
    /// every callback and lifecycle handler reads; these stay null until OnStart assigns them.
    /// </summary>
    public class BleService : ServiceBase
    {
        /// <summary>
        /// A first request byte of 0xff (255) makes KeystoreCallback treat the request as encrypted
        /// and decrypt it before signing.
        /// </summary>
        private const int ENCRYPTION_MARKER = 0xff;

        private static readonly Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Assigned in OnStart; Suspend stops it and HandleResume restarts its pipes through
        /// StartPipeServer.
        /// </summary>
        internal IPipeServerManager PipeServerManager;

        /// <summary>
        /// Static, so HandleResume calls on any thread and any instance are serialized against each
        /// other.
        /// </summary>
        private static object resumeLock = new object();

        /// <summary>
        /// Set to true on Suspend and cleared by HandleResume only after the restart, so a second
        /// resume event finds it false and does nothing.
        /// </summary>
        internal bool Suspended;

        /// <summary>
        /// Keeps the delegate passed to SetConsoleCtrlHandler reachable from a static field while
        /// native code holds it, so the garbage collector cannot collect it.
        /// </summary>
        private static EventHandler eventhandlerDelegate;

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        /// <summary>
        /// Enabling session-change and power events is what makes ServiceBase call OnSessionChange
        /// and OnPowerEvent below.
        /// </summary>
        public BleService()
        {
            ServiceName = "AIRIDBLESERVICE";
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
        }

        /// <summary>
        /// Created in OnStart; the pipe callbacks check it for null in some places and call it
        /// directly in others.
        /// </summary>
        internal IAmaClient AmaClient { get; set; }
        /// <summary>
        /// Stays null if the transport factory returns no detector, and HandleCpReadyState and
        /// MakeVisible then report a Bluetooth start failure.
        /// </summary>
        protected ITargetDetector TargetDetector { get; set; }
        protected IPipeClient StatusPipeClient { get; set; }

        //just for testing purposes
        public void Start(string[] args)
        {
            // Lets Program's "debug" argument run the protected OnStart from a console instead of
            // the service controller.
            OnStart(args);
        }


        /// <summary>
        /// Serves key store requests from the key store pipe: a first byte of 0xff means an
        /// encrypted sign request, otherwise UTF-8 text containing '|' means a plain sign request,
        /// and anything else means a certificate request.
        /// </summary>
        internal async Task KeystoreCallback(IPipeStreamWrapper pipeStream, string callingProcessName)
        {
            try
            {
                var rawinput = pipeStream.ReadAll();
                byte[] response = null;

                Log.Trace("Received request: " + Encoding.UTF8.GetString(rawinput) + " from '" + callingProcessName + "'");

                // An appSettings entry keyed by the caller's process name replaces it as the
                // target, and with no entry the process name itself is the target.
                var lookup = ConfigurationManager.AppSettings[callingProcessName];
                var target = lookup != null ? lookup : callingProcessName;

                if (rawinput[0] == ENCRYPTION_MARKER)
                {
                    Log.Info("Encrypted KSP-Request: Sign");
                    var decryptedinput = new PipeCryptor().Decrypt(rawinput);
                    // The encrypted path always uses a 10000 ms timeout and passes false as the
                    // second argument, while the plain sign path passes true.
                    var signTask = this.AmaClient?.SignAsync(decryptedinput, false, target, 10000);
                    if (signTask != null)
                    {
                        response = await signTask;
                    }
                }
                else
                {
                    if (Encoding.UTF8.GetString(rawinput).Contains("|"))
                    {
                        Log.Info("KSP-Request: Sign");


                        // logonui and lsass get 10000 ms; every other caller counts as external
                        // and gets 30000 ms (see IsExternalProcess).
                        int timeout = 10000;
                        if (IsExternalProcess(callingProcessName))
                            timeout = 30000;


                        var signTask = this.AmaClient?.SignAsync(rawinput, true, target, timeout);
                        if (signTask != null)
                        {
                            response = await signTask;
                        }
                    }
                    else
                    {
                        Log.Info("KSP-Request: GetCertificate");

                        var task = this.AmaClient?.GetCertificateAsync(rawinput);
                        if (task != null)
                        {
                            // Certificate lookups are cut off after 25000 ms by TimeoutAfter.
                            response = await task.TimeoutAfter(25000);
                        }
                    }
                }
                // With AmaClient null no task is started, response stays null, and the caller gets
                // nothing written back.
                if (response != null)
                {
                    Log.Trace("Response from AMA BLE Service: " + response.ToHex());
                    Log.Debug("Writing response to KSP");
                    pipeStream.Write(response);
                }
                else
                {
                    Log.Warn("Received empty response!");
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                EventLog.WriteEntry("AirID VIRTUAL BLEService", "Error when responding to keystore request: " + e.Message + e.StackTrace, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Handles single-command messages from the credential provider on the login pipe, where
        /// the first byte picks the action and, for the default case, the remaining bytes carry a
        /// user name.
        /// </summary>
        internal async Task CredentialProviderCallback(IPipeStreamWrapper pipeStream, string callingProcessName)
        {
            Log.Trace("CredentialProviderCallback called from CP with client process '" + callingProcessName + "'!");
            var rawInput = pipeStream.ReadAll();
            if (rawInput == null || rawInput.Length == 0)
            {
                Log.Debug("Received illegal command (null or empty). Won't do anything");
                return;
            }

            switch (rawInput[0])
            {
                case ProtocolHandler.CP_STATE_READY:
                    await this.HandleCpReadyState();
                    break;
                case ProtocolHandler.CP_STATE_NOTREADY:
                    this.AmaClient?.SetCpReady(false);
                    break;

                case ProtocolHandler.CP_DISCONNECT_REQUEST:
                    await HandleDisconnectRequest();
                    break;

                case ProtocolHandler.CP_RESET:
                    // Resets the shared login state without contacting AmaClient.
                    LoginStateHolder.State = LoginState.NoBleLogin;
                    break;

                case ProtocolHandler.AUTHENTICATION_FINISHED_FAILURE:
                case ProtocolHandler.AUTHENTICATION_FINISHED:
                case ProtocolHandler.LOGON_WITHOUT_PAIRING_FAILED:
                // The listed authentication results and any unknown first byte all end here, and
                // only a first byte of 0x01 reports the attempt as successful.
                default:
                    if (this.AmaClient != null)
                    {
                        // The user name is decoded as UTF-16 from byte 1 to the end, so a one-byte
                        // message gives an empty name.
                        string username = Encoding.Unicode.GetString(rawInput, 1, rawInput.Length - 1);
                        await this.AmaClient.LoginAttemptComplete(rawInput[0] == 0x01, username);
                    }

                    break;

                // This state is ONLY relevant for logon/unlocking
                case ProtocolHandler.CP_STATE_AUTHENTICATING:
                    Log.Debug("Received command to set myself visible.");
                    await this.MakeVisible();
                    break;
            }
        }

        /// <summary>
        /// Serves the smartcard minidriver: the request is a tagged value list whose COMMAND tag
        /// selects the operation, and every handled command writes back a tagged value list that
        /// carries one result tag only when AmaClient returned a non-null value.
        /// </summary>
        internal async Task SmartcardDriverCallback(IPipeStreamWrapper pipeStream, string callingProcessName)
        {
            Log.Debug("SmartcardDriverCallback called from SC-minidriver with client process '" + callingProcessName + "'!");
            var input = pipeStream.ReadAll();
            var request = new TaggedValueList();
            request.ParseByteArray(input);
            var command = request.GetBytes((byte)smartcarddriver.SmartcardDriverFieldtag.COMMAND);

            // A request without a COMMAND tag, or with an empty one, is only logged and gets no
            // reply.
            if (command?.GetValue(0) != null)
            {
                switch (command?[0])
                {
                    case (int)smartcarddriver.SmartcardDriverCommands.EXCHANGE_KEY_FOR_KEY_IMPORT:
                        {
                            var blePublicKey = await this.AmaClient.ExchangeKeyForKeyImport(request.GetBytes((byte)smartcarddriver.SmartcardDriverFieldtag.RSA_4096_BLOB_PKCS8_ENCRYPTED_BY_EC_ENCRYPTION_KEY));
                            TaggedValueList response = new TaggedValueList();
                            if (blePublicKey != null)
                            {
                                response.AddBytes((byte)smartcarddriver.SmartcardDriverFieldtag.EC_PUBLIC_KEY_BLOB, blePublicKey);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;
                    case (int)smartcarddriver.SmartcardDriverCommands.IMPORT_KEY:
                        {
                            var returnValue = await this.AmaClient.ImportKeysAsync(request, callingProcessName);
                            TaggedValueList response = new TaggedValueList();
                            if (returnValue != null)
                            {
                                response.AddUtf8String((byte)smartcarddriver.SmartcardDriverFieldtag.RETURN_CODE, returnValue);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;
                    case (int)smartcarddriver.SmartcardDriverCommands.IMPORT_CERTIFICATE:
                        {
                            var returnValue = await this.AmaClient.ImportCertificateAsync(request, callingProcessName);
                            TaggedValueList response = new TaggedValueList();
                            if (returnValue != null)
                            {
                                response.AddUtf8String((byte)smartcarddriver.SmartcardDriverFieldtag.RETURN_CODE, returnValue);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;
                    case (int)smartcarddriver.SmartcardDriverCommands.DELETE_CERTIFICATE:
                        {
                            var returnValue = await this.AmaClient.DeleteCertificateAsync(request, callingProcessName);
                            TaggedValueList response = new TaggedValueList();
                            if (returnValue != null)
                            {
                                response.AddUtf8String((byte)smartcarddriver.SmartcardDriverFieldtag.RETURN_CODE, returnValue);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;
                    case (int)smartcarddriver.SmartcardDriverCommands.DECRYPT:
                        {
                            // Same split as the key store path: 10000 ms for logonui and lsass,
                            // 30000 ms for any other caller.
                            int timeout = 10000;
                            if (IsExternalProcess(callingProcessName))
                                timeout = 30000;
                            var returnValue = await this.AmaClient.DecryptAsync(request, callingProcessName, timeout);
                            TaggedValueList response = new TaggedValueList();
                            if (returnValue != null)
                            {
                                response.AddBytes((byte)smartcarddriver.SmartcardDriverFieldtag.CLEARTEXT_DATA, returnValue);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;
                    case (int)smartcarddriver.SmartcardDriverCommands.SIGN:
                        {
                            int timeout = 10000;
                            if (IsExternalProcess(callingProcessName))
                                timeout = 30000;
                            var returnValue = await this.AmaClient.SignAsync(request, callingProcessName, timeout);
                            TaggedValueList response = new TaggedValueList();
                            if (returnValue != null)
                            {
                                response.AddBytes((byte)smartcarddriver.SmartcardDriverFieldtag.SIGNATURE, returnValue);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;

                    case (int)smartcarddriver.SmartcardDriverCommands.FIDO2:
                        {
                            var returnValue = await this.AmaClient.Fido2OperationAsync(request);
                            TaggedValueList response = new TaggedValueList();
                            if (returnValue != null)
                            {
                                response.AddBytes((byte)smartcarddriver.SmartcardDriverFieldtag.FIDO2_RESPONSE, returnValue);
                            }
                            pipeStream.Write(response.ToByteArray());
                        }
                        break;

                    // Unknown commands are logged and get no reply, unlike the handled commands,
                    // which always write a list, empty or not.
                    default:
                        Log.Info(string.Format("Command 0x{0:x} currently not implemented.", command[0]));
                        break;
                }
            }
            else
            {
                Log.Warn("Received request from SC-minidriver without command => will be ignored.");
            }

        }

        /// <summary>
        /// Creates an 8-byte random session PIN, stores it in SessionPinCache with the calling
        /// process name, and writes it back as the response.
        /// </summary>
        internal async Task SessionPinCallback(IPipeStreamWrapper pipeStream, string callingProcessName)
        {
            using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                // The payload is the client's own process name as ASCII, and it is checked
                // separately from callingProcessName, which the pipe server supplies.
                var clientProcessName = System.Text.Encoding.ASCII.GetString(pipeStream.ReadAll());

                var clientUser = pipeStream.GetClientUserName();
                Log.Debug("user " + clientUser + " is requesting new session pin.");

                byte[] pin = new byte[8];
                byte[] randomByte = new byte[1];
                // Rejection sampling: random bytes are drawn one at a time, and only those from 33
                // to 123 are kept, so the PIN holds printable ASCII with no space, no '|' (124)
                // and nothing above; the loop runs until all 8 positions are filled.
                for (int i = 0; i < pin.Length;)
                {
                    rng.GetBytes(randomByte);
                    char c = (char)randomByte[0];
                    if ((c > 32) && (c < 124))
                    {
                        pin[i] = randomByte[0];
                        i++;
                    }
                }
                // Verification is waived only when the payload names ama-cp and the pipe client
                // user is SYSTEM, both compared case-insensitively; any other pair, for example
                // ama-cp run by a normal user, needs verification.
                SessionPinCacheItem item = new SessionPinCacheItem()
                {
                    Pin = System.Text.Encoding.ASCII.GetString(pin),
                    VerificationNeeded = !(string.Equals("ama-cp", clientProcessName, StringComparison.OrdinalIgnoreCase)
                        && string.Equals("SYSTEM", clientUser, StringComparison.OrdinalIgnoreCase)),
                    ProcessName = callingProcessName
                };
                SessionPinCache.GetInstance().AddPin(item);

                Log.Trace("Writing session PIN back to caller. For this session PIN verification is " + (item.VerificationNeeded ? "" : "not ") + "needed.");
                pipeStream.Write(pin);
            }
        }

        /// <summary>
        /// Answers text commands from the systray pipe, each with a UTF-8 reply; a command that
        /// matches none of the branches gets no reply.
        /// </summary>
        internal async Task SystrayServiceCallback(IPipeStreamWrapper pipeStream, string callingProcessName)
        {
            var command = System.Text.Encoding.UTF8.GetString(pipeStream.ReadAll());

            Log.Debug("got command from systray app: " + command);

            if (command.StartsWith("entrust"))
            {
                var response = EntrustSettingsHelper.ProcessCommand(command);
                pipeStream.Write(Encoding.UTF8.GetBytes(response));
            }
            else if (command == "getDeviceId")
            {
                var deviceId = this.AmaClient.PairedDevice?.Connection?.SystemDeviceId;
                Log.Debug("deviceId is " + deviceId);
                // With no paired device or connection, the literal text "null" is sent.
                pipeStream.Write(Encoding.UTF8.GetBytes(deviceId ?? "null"));
            }
            else if (command == "forceCertSync")
            {
                // These checks run before the sync, and each sends a fixed text reply and returns
                // without syncing.
                if (this.AmaClient.PairedDevice == null)
                {
                    pipeStream.Write(Encoding.UTF8.GetBytes("No paired device"));
                    return;
                }
                else if (string.IsNullOrEmpty(this.AmaClient.Upn))
                {
                    pipeStream.Write(Encoding.UTF8.GetBytes("No Upn"));
                    return;
                }

                try
                {
                    // A disconnected device is only logged; the sync is still tried, and its
                    // exception leads to the catch below.
                    if (this.AmaClient.PairedDevice?.IsConnected != true)
                    {
                        Log.Warn("================================= Not connected!!!!!! ===================");
                    }
                    await this.AmaClient.PairedDevice?.SyncDeviceCertificatesWithRegistry(this.AmaClient.Upn, true);
                    pipeStream.Write(Encoding.UTF8.GetBytes("ok"));
                }
                catch (Exception e)
                {
                    Log.Warn("Could not sync certificates because of " + e.Message);
                    pipeStream.Write(Encoding.UTF8.GetBytes("Connection failed. Please verify that your smartphone is connected to your PC!"));
                }
            }
            else if (command == "scanForDevice")
            {
                Log.Debug("Received command to set myself visible.");
                await this.MakeVisible();
                pipeStream.Write(Encoding.UTF8.GetBytes("ok"));
            }
        }

        /// <summary>
        /// On Suspend, detection, pipe servers and the device connection are taken down in that
        /// order, and Disconnect is waited on synchronously before returning.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.Info($"Power state changed to {powerStatus}");
            switch (powerStatus)
            {

                case PowerBroadcastStatus.Suspend:
                    {
                        Suspended = true;
                        this.TargetDetector?.Stop();
                        Log.Debug("Target detection stopped. Now stopping pipe server...");
                        PipeServerManager.Stop();

                        Log.Debug("Pipe server stopped. Now disconnecting client...");


                        // AmaClient is not checked for null here, unlike in the resume path.
                        this.AmaClient.Disconnect(false).Wait();
                        Log.Debug("Client disconnected. ");

                        break;
                    }
                // Both resume notifications go to HandleResume, which restarts things only once
                // per suspend.
                case PowerBroadcastStatus.ResumeSuspend:
                    this.HandleResume();
                    break;
                case PowerBroadcastStatus.ResumeAutomatic:
                    this.HandleResume();
                    break;
            }
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Lock and logoff set the shared login state to NoBleLogin, and logon and unlock set it to
        /// BleLoginSuccessful after telling AmaClient; console connect and disconnect are only
        /// logged.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLock:
                    Log.Info($"Locked at {DateTime.Now}");
                    this.AmaClient.OnLockOrLogoff();
                    //above will auto-sign our user out here 
                    LoginStateHolder.State = LoginState.NoBleLogin;
                    break;
                case SessionChangeReason.SessionLogoff:
                    Log.Info($"Logged Off at {DateTime.Now}");
                    this.AmaClient.OnLockOrLogoff();
                    //above will auto-sign out our user here  
                    LoginStateHolder.State = LoginState.NoBleLogin;
                    break;
                case SessionChangeReason.SessionLogon:
                    Log.Info($"Logged On at {DateTime.Now}");
                    this.AmaClient.OnUnlockOrLogon();
                    LoginStateHolder.State = LoginState.BleLoginSuccessful;
                    break;
                case SessionChangeReason.SessionUnlock:
                    Log.Info($"Unlocked at {DateTime.Now}");
                    this.AmaClient.OnUnlockOrLogon();
                    LoginStateHolder.State = LoginState.BleLoginSuccessful;
                    break;
                case SessionChangeReason.ConsoleDisconnect:
                    Log.Info($"Console disconnected at {DateTime.Now}");
                    break;
                case SessionChangeReason.ConsoleConnect:
                    Log.Debug($"Console connected at {DateTime.Now}");
                    break;
            }
            base.OnSessionChange(changeDescription);
        }

        /// <summary>
        /// Startup order matters: the client and its saved state come first, then the pipe servers,
        /// the status pipe client, the console handler and finally Bluetooth detection.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var fileInfo = new FileInfo(assembly.Location);
            Log.Info(string.Empty);
            Log.Info(string.Empty);
            Log.Info("==========================================================================");
            Log.Info("AirID VIRTUAL W10 BLE Service");
            Log.Info("Version " + assembly.GetName().Version);
            Log.Info("Last-Modified " + fileInfo.LastWriteTime);
            Log.Info("==========================================================================");
            // Stores version and file time as NLog global diagnostics properties so log layouts
            // can print them.
            GlobalDiagnosticsContext.Set("version", assembly.GetName().Version);
            GlobalDiagnosticsContext.Set("lastmodified", fileInfo.LastWriteTime);

            // Reset to Undefined here; the check at the end of OnStart derives it from the active
            // session only if nothing has set it by then.
            LoginStateHolder.State = LoginState.Undefined;

            IDeviceFactory devFactory = new DeviceFactory();
            ILicenseChecker licenseChecker = new LicenseChecker(new AmaServerClient());
            AmaClient = new AmaClient.AmaClient(devFactory, new Fallback.Fallback(), licenseChecker);
            // Restores saved client state with 60000 as the second argument; OnStop, CommitSuicide
            // and the unhandled-exception handler write that state through Persist.
            new AmaClientState().Restore(AmaClient, 60000);

            IPipeCryptor pipeCryptor = new PipeCryptor();
            PipeServerManager = new PipeServerManager(pipeCryptor);
            // Pipe servers start before Bluetooth detection exists, so requests can arrive while
            // TargetDetector is still null. HandleCpReadyState and MakeVisible check for that.
            StartPipeServer();

            StatusPipeClient = PipeClientFactory.GetInstance().GetClientForPipe("ixnolioStatusPipe");

            eventhandlerDelegate += new EventHandler(AbortionEventHandler);
            SetConsoleCtrlHandler(eventhandlerDelegate, true);

            TargetDetector = TransportFactory.GetInstance().GetTargetDetector();
            // Without a detector the failure text is sent and startup returns early, skipping the
            // transport error handler, the waiting text, the login state check and the startup
            // event log entry.
            if (TargetDetector == null)
            {
                this.SendStateAsync(Texte.BluetoothStartupFailed()).Wait();
                return;
            }

            // Detector events go straight to AmaClient, and they are wired before Start so no
            // event fired on start is missed.
            TargetDetector.ServiceProviderDetected += AmaClient.ServiceProviderDetected;
            TargetDetector.PairingRequested += AmaClient.PairingRequested;
            TargetDetector.Start();

            // Wait for Bluetooth
            AmaClient.WaitForConnectionRestore();

            var transportdesastermanager = TransportDesasterDetector.GetInstance();
            // A fatal transport error ends the process through CommitSuicide.
            transportdesastermanager.OnTransportDesaster += CommitSuicide;

            this.SendStateAsync(Texte.Waiting()).Wait();

            // Example: if no pipe command or session event set the state, a running interactive
            // session gives BleLoginSuccessful and none gives NoBleLogin.
            if (LoginStateHolder.State == LoginState.Undefined)
            {
                Log.Debug("No cached login state will check for active session...");
                LoginStateHolder.State = SessionChecker.DoesActiveSessionExist() ? LoginState.BleLoginSuccessful : LoginState.NoBleLogin;
            }
            EventLog.WriteEntry("AirID VIRTUAL BLEService", "Started successfully", EventLogEntryType.Information);
        }


        /// <summary>
        /// Stops the pipes first so no new requests arrive, saves client state, then disconnects
        /// and stops detection.
        /// </summary>
        protected override void OnStop()
        {
            this.PipeServerManager?.Stop();
            new AmaClientState().Persist(this.AmaClient);
            this.AmaClient?.Disconnect(true);
            this.TargetDetector?.Stop();

            EventLog.WriteEntry("AirID VIRTUAL BLEService", "Stopped everything", EventLogEntryType.Information);
        }

        /// <summary>
        /// Saves state first, so it is kept even if the later shutdown steps fail, then exits with
        /// code 0 after tearing down.
        /// </summary>
        protected virtual void CommitSuicide()
        {
            Log.Debug("Commiting suicide as something went really, really wrong!");

            new AmaClientState().Persist(this.AmaClient);
            this.PipeServerManager?.Stop();
            this.AmaClient?.Disconnect(false);
            this.TargetDetector?.Stop();
            Environment.Exit(0);
        }

        /// <summary>
        /// Guarded by resumeLock and the Suspended flag, so ResumeSuspend and ResumeAutomatic
        /// arriving together restart the client, detection and pipes only once.
        /// </summary>
        private void HandleResume()
        {
            lock (resumeLock)
            {
                if (this.Suspended)
                {
                    this.AmaClient?.OnResume();
                    this.TargetDetector?.Start();
                    this.StartPipeServer();
                    this.Suspended = false;
                }
            }
        }

        /// <summary>
        /// Always ends the process through CommitSuicide, whether the unpair, disconnect and
        /// transport restart succeed or throw.
        /// </summary>
        private async Task HandleDisconnectRequest()
        {
            Log.Info("Reconnect requested by CredentialProvider.");
            try
            {
                await this.SendStateAsync(Texte.Unpairing(this.AmaClient?.PairedDevice?.DeviceId));
                if (this.AmaClient != null)
                {
                    await this.AmaClient.Disconnect(true);
                }
                await this.SendStateAsync(Texte.StartingService());
                await TransportFactory.GetInstance().RestartTransportAsync();
            }
            catch (Exception ex)
            {
                Log.Info("Exception while disconnecting: " + ex.Message + ". As we will restart anyway this is not critical.");
            }
            this.CommitSuicide();
        }

        /// <summary>
        /// CP readiness is only forwarded when detection exists, and otherwise the status pipe gets
        /// the Bluetooth failure text.
        /// </summary>
        private async Task HandleCpReadyState()
        {
            Log.Debug("Forwarding CpReady to AmaClient");
            if (this.TargetDetector == null)
            {
                await this.SendStateAsync(Texte.BluetoothStartupFailed());
                return;
            }
            this.AmaClient?.SetCpReady(true);
        }

        /// <summary>
        /// Saves state and exits with code 0 on any unhandled exception in this domain.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Debug($"Restarting everything because of: {e.ExceptionObject}");
            new AmaClientState().Persist(this.AmaClient);
            Environment.Exit(0);
        }

        /// <summary>
        /// Sends status text to the status pipe as UTF-16 bytes, and silently drops it when that
        /// pipe is not available.
        /// </summary>
        private async Task SendStateAsync(string stateMessage)
        {
            if (StatusPipeClient.IsAvailable())
            {
                var bytes = Encoding.Unicode.GetBytes(stateMessage);
                await StatusPipeClient.SendAsync(bytes);
            }
        }

        /// <summary>
        /// Makes the device visible for a number of seconds, 30 unless the registry value
        /// ScanVisibility holds an integer, and then schedules a one-shot timer to hide it again.
        /// </summary>
        private async Task MakeVisible()
        {
            if (this.TargetDetector == null)
            {
                await this.SendStateAsync(Texte.BluetoothStartupFailed());
                return;
            }

            var secondsToBeVisible = 30;
            try
            {
                //registry overrideable value
                string scanvis = new RegistryService().Load("ScanVisibility");
                secondsToBeVisible = int.Parse(scanvis);
            }
            catch (Exception e)
            {
                Log.Debug("Could not parse registry value 'ScanVisibility': " + e.Message);
            }

            this.TargetDetector.MakeVisible();
            await this.SendStateAsync(Texte.NowVisible());
            // One-shot timer: a registry value of 45 gives 45000 ms. Each call creates its own
            // timer, so overlapping calls each schedule a hide.
            var visibleTimer = new Timer(secondsToBeVisible * 1000) { AutoReset = false };
            visibleTimer.Elapsed += this.OnVisiblityTimerElapsed;
            visibleTimer.Start();
        }

        /// <summary>
        /// Runs on the timer thread after the visibility period, hides the device and restores the
        /// waiting status text.
        /// </summary>
        private async void OnVisiblityTimerElapsed(object sender, EventArgs e)
        {
            Log.Info("Making myself invisible...");
            this.TargetDetector.MakeInvisible();
            await this.SendStateAsync(Texte.Waiting());
        }

        /// <summary>
        /// Returns true for every process name except logonui and lsass, compared
        /// case-insensitively; a true result raises sign and decrypt timeouts from 10000 to 30000
        /// ms.
        /// </summary>
        private bool IsExternalProcess(string processname)
        {
            var islogonui = string.Equals(processname, "logonui", StringComparison.OrdinalIgnoreCase);
            var islsass = string.Equals(processname, "lsass", StringComparison.OrdinalIgnoreCase);
            return !(islogonui || islsass); // is an 'external' process meaning e.g. requested by a webbrowser or similar.
        }

        /// <summary>
        /// Called from OnStart and again from HandleResume after Suspend stopped the pipes. Only
        /// the login pipe passes true as the second argument.
        /// </summary>
        private void StartPipeServer()
        {
            this.PipeServerManager.StartInstance("ixnolioKeyStorePipe", false, this.KeystoreCallback);
            this.PipeServerManager.StartInstance("ixnolioLoginPipe", true, this.CredentialProviderCallback);
            this.PipeServerManager.StartInstance("AmaSessionPinPipe", false, this.SessionPinCallback);
            this.PipeServerManager.StartInstance("ixnolioSmartcardDriverPipe", false, this.SmartcardDriverCallback);
            this.PipeServerManager.StartInstance("ixnolioSystrayServicePipe", false, this.SystrayServiceCallback);
        }

        /// <summary>
        /// The values 0, 1, 2, 5 and 6 match the console control event codes that Windows passes to
        /// a SetConsoleCtrlHandler routine.
        /// </summary>
        private enum AbortionEventType
        {
            CtrlCEvent = 0,
            CtrlBreakEvent = 1,
            CtrlCloseEvent = 2,
            CtrlLogoffEvent = 5,
            CtrlShutdownEvent = 6
        }
        private delegate bool EventHandler(AbortionEventType eventType);

        /// <summary>
        /// Logs which console event arrived, runs the normal OnStop cleanup, and ends the process
        /// with exit code -1; Environment.Exit returns no control, so the final return is never
        /// reached.
        /// </summary>
        private bool AbortionEventHandler(AbortionEventType eventType)
        {
            string eventtext;
            switch (eventType)
            {
                case AbortionEventType.CtrlCEvent:
                    eventtext = "CTRL-C";
                    break;
                case AbortionEventType.CtrlBreakEvent:
                    eventtext = "CTRL-BREAK";
                    break;
                case AbortionEventType.CtrlCloseEvent:
                    eventtext = "Close";
                    break;
                case AbortionEventType.CtrlLogoffEvent:
                    eventtext = "Logoff";
                    break;
                case AbortionEventType.CtrlShutdownEvent:
                    eventtext = "Shutdown";
                    break;
                default:
                    eventtext = "Unkown";
                    break;
            }
            Log.Info("Exiting system due to external event: " + eventtext);
            OnStop();
            Log.Info("Cleanup complete");

            Environment.Exit(-1);

            return true;
        }
    }
}
