/*
 * Ties one paired mobile device to local Windows login, lock and smartcard handling, talking to
 * helper processes over named pipes. A pairing request passes a gate that blocks overlapping
 * pairing, disconnects and logins. The device then comes from the factory and runs a key exchange,
 * while a security code or QR code is shown. On success it becomes PairedDevice, its UPN is
 * fetched and a virtual smartcard insert is announced. Login requests from the paired device go to
 * the credential provider, and LoginAttemptComplete records the result in LoginStateHolder and the
 * loggedInWithAma flag. While logged in with the device, heartbeat detection, RSSI watching and
 * three timers decide when to check movement and lock the workstation.
 */
using System;
using System.ComponentModel.Design;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using IXNOLIO.AMA.DeviceService.Device;
using IXNOLIO.AMA.DeviceService.IPC.Client;
using IXNOLIO.AMA.DeviceService.Utils;
using IXNOLIO.AMA.Transport.Connection;
using AMAP;
using AMAP.Messages;
using AMAP.Security;
using AmaUtils;
using AmaUtils.Exceptions;
using Fallback;
using NLog;
using QRCoder;

namespace IXNOLIO.AMA.DeviceService.AmaClient
{
    /// <summary>
    /// Holds at most one paired device at a time. Crypto and certificate calls are forwarded to
    /// that device, and each call throws NoPairedDeviceException when no device is paired.
    /// </summary>
    internal class AmaClient : IAmaClient
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Receives every RSSI reading from RssiChanged and calls RssiDropped through its callback.
        /// It is reset on every PairedDevice assignment and adjusted after a movement check finds
        /// the device stationary.
        /// </summary>
        private readonly IRssiWatcher rssiWatcher;
        /// <summary>
        /// Shared transport heartbeat detector. StartHeartbeatDetection binds its ConnectionLost
        /// and ConnectionReEstablished handlers to the current paired device; they are cleared when
        /// the device is removed or the login is reset with notification.
        /// </summary>
        private readonly Transport.IHeartbeatDetector heartbeatDetector;

        private readonly IDeviceFactory deviceFactory;
        private readonly IFallback fallback;
        private readonly ILicenseChecker licenseChecker;

        /// <summary>
        /// Backing field of PairedDevice. Most reads use the field, but assignments go through the
        /// property setter so that the credential provider, tray and smartcard reader messages in
        /// the setter are sent.
        /// </summary>
        private IAmaDevice pairedDevice;
        /// <summary>
        /// Last known credential provider readiness. It comes from the result of a status pipe send
        /// or from SetCpReady, and is reported to the device as CP_READY or CP_NOT_READY.
        /// </summary>
        private bool credentialProviderReady;
        /// <summary>
        /// Gate flag read by ShouldHandlePairingRequest. It is true only while
        /// DisconnectPairedDeviceAsync tears down the device, and OnResume also clears it.
        /// </summary>
        private bool disconnecting;
        /// <summary>
        /// Gate flag set for the whole of PairingRequested and cleared in its finally block, so an
        /// exception cannot leave pairing blocked.
        /// </summary>
        private bool pairing;
        /// <summary>
        /// True only after a login forwarded by this class succeeds. It decides whether heartbeat
        /// detection starts and whether timeouts, RSSI drops and disconnects may lock the
        /// workstation.
        /// </summary>
        private bool loggedInWithAma;
        private IPipeClient statusPipeClient;
        private IPipeClient loginPipeClient;
        private IPipeClient smartcardPipeClient;
        private IPipeClient qrCodePipeClient;
        /// <summary>
        /// Created lazily by GetSystrayClient rather than in the constructor; use that method
        /// before reading this field.
        /// </summary>
        private IPipeClient systrayClient;
        /// <summary>
        /// Security code of the running key exchange. It is kept so SetCpReady can show it again if
        /// the credential provider becomes ready after the code arrived, and ClearSecurityCodeAsync
        /// sets it back to null.
        /// </summary>
        private string currentSecurityCode;
        /// <summary>
        /// While false, LoginAttemptComplete sends failure texts to the credential provider and the
        /// device. It is reset to false on every forwarded login and on every login reset.
        /// </summary>
        private bool loggedInStatusSent;
        /// <summary>
        /// Read from the device's key store before each key exchange. It chooses between
        /// first-exchange and renewal wording in tray messages; if no key store is found, the
        /// previous value stays.
        /// </summary>
        private bool initialKeyExchange = true;

        /// <summary>
        /// Creates the status, login, smartcard and QR code pipe clients up front and wires the
        /// timers and RSSI events. None of the timers is started here.
        /// </summary>
        public AmaClient(IDeviceFactory deviceFactory, IFallback fallback, ILicenseChecker licenseChecker)
        {
            this.fallback = fallback;
            this.licenseChecker = licenseChecker;
            this.deviceFactory = deviceFactory;
            this.statusPipeClient = PipeClientFactory.GetInstance().GetClientForPipe("ixnolioStatusPipe");
            this.loginPipeClient = PipeClientFactory.GetInstance().GetClientForPipe("ixnolioHelloPipe");
            this.smartcardPipeClient = PipeClientFactory.GetInstance().GetClientForPipe("AmaSmartcardReaderPipe");
            this.qrCodePipeClient = PipeClientFactory.GetInstance().GetClientForPipe("ixnolioQRCodePipe");

            // One minute, auto-resetting. It starts when a login request is forwarded and stops in
            // LoginAttemptComplete or in its own Elapsed handler.
            this.LoginProcessTimeout = new Timer(1 /*min*/ * 60 * 1000);
            LoginProcessTimeout.Elapsed += this.OnLoginProcessTimeout;
            // A dropped RSSI reported by the watcher leads straight into RssiDropped and its
            // movement check.
            this.rssiWatcher = new RssiWatcher() {RssiDroppedCallback = new Action(this.RssiDropped)};

            this.heartbeatDetector = Transport.TransportFactory.GetInstance().GetHeartbeatDetector();
            // Every heartbeat RSSI update lands in RssiChanged, which also restarts
            // PairedDeviceTimeout.
            heartbeatDetector.RssiChanged += this.RssiChanged;

            // One-shot, 5 s. Because each RSSI reading restarts it, it elapses only after 5 s with
            // no reading from the paired device.
            this.PairedDeviceTimeout = new Timer(5000 /* 5 s */) {AutoReset = false};
            PairedDeviceTimeout.Elapsed += this.OnPairedDeviceTimeout;

            // One-shot, 10 s, started by WaitForConnectionRestore. A pairing request from the last
            // connected device stops it before it can lock.
            this.RestoreTimeout = new Timer(10000 /*10 s*/) {AutoReset = false};
            RestoreTimeout.Elapsed += this.OnRestoreTimeout;

            // enable QR code only on windows >= 10
            bool pcSupportsQrCode = Environment.OSVersion.Version.Major >= 10;

            // QR codes are used unless the registry setting explicitly disables them
            bool configuredQrCode = new RegistryService().Load("UseQrCodeForKeyExchange") != "0";

            // now set the value
            this.UseQrCodeForKeyExchange = pcSupportsQrCode & configuredQrCode;
        }

        /// <summary>
        /// The setter is the single place where pairing changes are announced to the credential
        /// provider, tray and smartcard reader. It runs on every assignment, including assigning
        /// null when the field is already null.
        /// </summary>
        public IAmaDevice PairedDevice
        {
            get
            {
                return pairedDevice;
            }
            set
            {
                Log.Debug($"Set PairedDevice called with device '{value}'");
                pairedDevice = value;
                // Reset on every assignment, so RSSI history is not carried from one device, or
                // from no device, to the next.
                rssiWatcher.Reset();

                if (value == null)
                {
                    // The handlers are detached before detection stops, so nothing still points at
                    // the removed device.
                    heartbeatDetector.ConnectionLost = null;
                    heartbeatDetector.ConnectionReEstablished = null;
                    heartbeatDetector.StopDetectingHeartbeat();
                    // .Result blocks until the status pipe send finishes. Readiness then reflects
                    // whether the Waiting text reached the credential provider.
                    credentialProviderReady = SendStateMessageToCredentialProviderAsync(Texte.Waiting()).Result;
                    // The tray receives the literal text "null" to show that no device is
                    // connected.
                    GetSystrayClient().SendAsync(Encoding.UTF8.GetBytes("null"));

                    // Blocks until the smartcard reader pipe has been told the virtual card was
                    // removed.
                    OnVirtualAmaSmartcardRemoved().Wait();
                }
                else
                {
                    // Readiness is the result of sending PairingComplete. The device is then told
                    // CP_READY or CP_NOT_READY, and that send is not awaited.
                    this.credentialProviderReady = this.SendStateMessageToCredentialProviderAsync(Texte.PairingComplete()).Result;
                    pairedDevice.SendStateMessageAsync(credentialProviderReady ? AmaState.AMA_STATE_CP_READY : AmaState.AMA_STATE_CP_NOT_READY);

                    // Heartbeat starts here only if the user is already logged in with the device.
                    // Otherwise the LoggedInWithAma setter starts it after a successful login.
                    if (this.loggedInWithAma)
                    {
                        this.StartHeartbeatDetection();

                    }
                    // Gives the tray the system device id of the new connection, the same value
                    // OnConnectionStateChange sends on reconnect.
                    GetSystrayClient().SendAsync(Encoding.UTF8.GetBytes(pairedDevice.Connection.SystemDeviceId));
                }
            }
        }

        /// <summary>
        /// Setting true starts heartbeat detection after its 5 s delay. Setting false stops
        /// nothing; ResetLoginAsync stops the heartbeat separately.
        /// </summary>
        public bool LoggedInWithAma
        {
            get
            {
                return loggedInWithAma;
            }
            set
            {
                loggedInWithAma = value;
                if (loggedInWithAma)
                {
                    Log.Debug($"Logged in with AMA from device {pairedDevice} so starting heartbeat detection!");
                    this.StartHeartbeatDetection();
                }
            }
        }

        /// <summary>
        /// True only when the OS major version is 10 or higher and the registry value is anything
        /// other than "0".
        /// </summary>
        public bool UseQrCodeForKeyExchange { get; set; } // set in constructor

        /// <summary>
        /// StartWait for restore runs only when this is non-empty. It is cleared when that device
        /// asks to pair again or when RestoreTimeout elapses.
        /// </summary>
        public string LastConnectedDeviceId { get; set; }
        /// <summary>
        /// Fetched from the device in DoFinalPairing and cleared by ResetLoginAsync. It is used for
        /// the license check, certificate sync and the smartcard insert message.
        /// </summary>
        public string Upn { get; set; }

        internal Timer LoginProcessTimeout { get; set; }
        internal Timer PairedDeviceTimeout { get; set; }
        internal Timer RestoreTimeout { get; set; }

        /// <summary>
        /// The device is disposed and cleared first, and the setter already stops the heartbeat.
        /// Then the timer is stopped so it cannot lock afterwards. The code is cleared with false,
        /// so in QR mode the tray gets the failure message.
        /// </summary>
        public async Task Disconnect(bool sendMessage)
        {
            await DisconnectPairedDeviceAsync(sendMessage);
            PairedDeviceTimeout.Stop();
            this.heartbeatDetector?.StopDetectingHeartbeat();
            await ClearSecurityCodeAsync(false);
        }

        /// <summary>
        /// Any device other than the paired one gets a short-lived device object, used only to send
        /// this machine's name and then disposed. The paired device is skipped so its live
        /// connection is left alone.
        /// </summary>
        public async Task ServiceProviderDetected(IConnection connection)
        {
            Log.Debug($"Detected another device providing AMA-service with id {connection.DeviceId}");

            if (connection.DeviceId == this.pairedDevice?.DeviceId)
            {
                Log.Debug($"Device providing AMA-service is my paired device => do nothing.");
                return;
            }

            IAmaDevice device = await this.deviceFactory.GetDevice(connection, this);
            Log.Debug($"Device '{connection.DeviceId}' is connected");
            if (device.IsConnected)
            {
                await device.SendMachineNameAsync();
            }

            device.Dispose();
        }

        /// <summary>
        /// Handles three cases: renewal by the paired device, a request from a different device
        /// while paired, and pairing when none is paired.
        /// </summary>
        public async Task PairingRequested(IConnection connection)
        {
            if (!this.ShouldHandlePairingRequest(connection))
            {
                return;
            }

            try
            {
                // Set inside try so the finally block clears it on every path, including
                // exceptions from InitPairedDevice.
                this.pairing = true;

                if (this.PairedDevice != null)
                {
                    if (connection.DeviceId == this.PairedDevice.DeviceId)
                    {
                        Log.Info($"Paired device wants to renew the connection.");
                        // The old device object is fully torn down before the new key exchange
                        // starts. Through the setter, the credential provider sees Waiting, the
                        // tray gets "null" and the smartcard reader gets "remove".
                        this.PairedDevice?.OnConnectionLost();
                        this.PairedDevice?.Dispose();
                        this.PairedDevice = null;

                        await this.InitPairedDevice(connection);
                    }
                    else
                    {
                        // A second device is told this PC is paired elsewhere and then disposed;
                        // the current pairing stays as it is.
                        IAmaDevice device = await this.deviceFactory.GetDevice(connection, this);

                        if (device.IsConnected)
                        {
                            await device.SendStateMessageAsync(AmaState.AMA_STATE_PAIRED_WITH_ANOTHER_DEVICE);
                        }

                        device.Dispose();
                    }
                }
                else
                {
                    Log.Info($"Pairing with device '{connection.DeviceId}'.");

                    // The device this service waits for has come back, so RestoreTimeout is
                    // stopped before it can lock the workstation.
                    if (connection.DeviceId == this.LastConnectedDeviceId)
                    {
                        Log.Debug($"Last connected device is still alive");
                        this.LastConnectedDeviceId = null;
                        this.RestoreTimeout.Stop();
                    }

                    await this.InitPairedDevice(connection);
                }
            }
            finally
            {
                Log.Debug($"Handling of pairing request is completed");
                this.pairing = false;
            }
        }

        /// <summary>
        /// async void, so exceptions are not seen by the caller. A null device, or a device whose
        /// id differs from the paired one, is ignored. When no device is paired, every non-null
        /// device has a different id and is also ignored.
        /// </summary>
        public async void HandleDisconnectFromDevice(IAmaDevice device)
        {
            if (pairedDevice?.DeviceId != device?.DeviceId || device == null)
            {
                Log.Trace($"Disconnect from someone else ({device}) => ignore.");
                return;
            }

            // The pairing is dropped whatever the login state. The workstation is locked only when
            // someone is logged in, the smartcard-removal setting asks for a lock, and the login
            // came through the device.
            this.PairedDevice = null;
            if (LoginStateHolder.LoggedIn() && SystemConfiguration.GetInstance().ShouldLockOnScRemoval())
            {
                if (!LoggedInWithAma)
                {
                    Log.Info("Received DISCONNECT from paired device, but not logged in with AMA. Will NOT lock workstation!");
                    return;
                }

                Log.Info("Received DISCONNECT from paired device. Will lock workstation...");
                // No notification, since the device just disconnected. This sets the credential
                // provider back to Waiting and stops the heartbeat.
                await this.ResetLoginAsync(false);
                WorkstationLockHandler.GetInstance().LockWorkStation();
            }
        }

        /// <summary>
        /// Refuses with an error message unless someone is logged in, the request comes from the
        /// paired device and the login was made with it. When not logged in, it returns without any
        /// reply.
        /// </summary>
        public async void LockRequestReceived(IAmaDevice device)
        {
            if (!LoginStateHolder.LoggedIn())
            {
                return;
            }

            // Written as != true so that no paired device (null) counts as not paired.
            if (this.pairedDevice?.Equals(device) != true)
            {
                ErrorMessage message = new ErrorMessage()
                {
                    Code = "serviceLockNotPaired",
                    Message = "You are not allowed to lock this PC!"
                };
                await device.SendErrorMessageAsync(message);
                return;
            }

            if (!this.loggedInWithAma)
            {
                ErrorMessage message = new ErrorMessage()
                                       {Code = "serviceLockUnauthorized", Message = "The PC cannot be locked because you are not logged in with AirID VIRTUAL."};
                await device.SendErrorMessageAsync(message);

                return;
            }

            Log.Info("Lock request was from paired device, will lock workstation.");
            // Locks with notification, so the device receives LOGIN_FAILED before the lock.
            this.LockWorkstation(true);
        }

        /// <summary>
        /// Only the paired device may start a login. An existing logged-in flag does not stop the
        /// request, because that flag may be stale.
        /// </summary>
        public async Task LoginRequestReceived(IAmaDevice device, byte[] data)
        {
            Log.Info($"Received login request from '{device.DeviceId}'");
            if (this.pairedDevice?.Equals(device) != true)
            {
                Log.Warn($"Login request from another device received. Will be ignored");
            }
            else
            {
                if (LoginStateHolder.LoggedIn())
                {
                    Log.Warn("Already logged in. Request will be forwarded in case the flag is wrong.");
                }

                // Without a license, only the credential provider is told. The device gets no
                // error and the login state is not changed.
                if (!await this.licenseChecker.HasLicense(this.Upn))
                {
                    Log.Warn($"User '{this.Upn}' has no license, will not login!");
                    await this.SendStateMessageToCredentialProviderAsync(Texte.NoLicense());
                    return;
                }

                // The virtual smartcard is announced and certificates are synced before the
                // request is forwarded, so the reader can present the card when the credential
                // provider starts the login.
                await this.OnVirtualAmaSmartcardInserted();
                if (await this.loginPipeClient.SendAsync(data))
                {
                    this.LoginProcessTimeout?.Start(); // dont reset this timer in case we start new Login session during a running session
                    // LoginProcessRunning also makes OnPairedDeviceTimeout re-arm instead of
                    // checking movement while the login runs.
                    LoginStateHolder.State = LoginState.LoginProcessRunning;
                    this.loggedInStatusSent = false;
                    // success/failure is send in method "LoginAttemptComplete"-method
                }
                else
                {
                    Log.Error("Unable to forward login request to credential provider");
                    await this.SendLoginErrorAsync("serviceCpUnreachable",
                        "The credential provider was unreachable. Make sure the PC is locked and the login mask is visible.");
                }
            }
        }

        /// <summary>
        /// Reacts only while logged in with the device and when no movement check is already
        /// running. A moved device causes a lock with notification, a stationary device
        /// recalibrates the watcher, and an unreachable device causes a lock without notification.
        /// </summary>
        public async void RssiDropped()
        {
            if (!LoginStateHolder.LoggedIn() || !this.LoggedInWithAma || this.pairedDevice?.CheckingMovement == true)
            {
                Log.Trace($"Logged in: {LoginStateHolder.LoggedIn()}");
                Log.Trace($"loggedInWithAma: {LoggedInWithAma}");
                Log.Trace($"Checking Movement: {this.pairedDevice?.CheckingMovement}");
                Log.Debug("Not logged in with AMA or already checking movement => won't handle rssi drop.");
                return;
            }

            if (SystemConfiguration.GetInstance().ShouldLockOnScRemoval())
            {
                try
                {
                    Log.Info("RSSI dropped. Check if device has moved");
                    if (await this.PairedDevice.CheckMovementAsync())
                    {
                        Log.Info("Device seems to have moved, will lock workstation.");
                        this.LockWorkstation(true);
                    }
                    else
                    {
                        Log.Info("Device seems to be stationary, will not lock.");
                        // The device did not move, so the watcher is told to adjust rather than
                        // report the same drop again.
                        this.rssiWatcher.Adjust();
                    }
                }
                catch (NotConnectedException)
                {
                    // The device cannot be reached, so it is not notified, but the workstation is
                    // still locked.
                    this.LockWorkstation(false);
                }
            }
            else
            {
                Log.Trace($"GPO for lock on smartcardremoval is 'No action' so I won't lock!");
            }
        }

        /// <summary>
        /// On ready, the device gets CP_READY (not awaited) and the credential provider gets
        /// PairingComplete or Waiting. A pending security code is shown again without rebuilding
        /// the QR image.
        /// </summary>
        public async void SetCpReady(bool ready)
        {
            this.credentialProviderReady = ready;
            if (ready)
            {
                if (this.PairedDevice != null)
                {
                    this.PairedDevice?.SendStateMessageAsync(AmaState.AMA_STATE_CP_READY);
                    await this.SendStateMessageToCredentialProviderAsync(Texte.PairingComplete());
                }
                else
                {
                    await this.SendStateMessageToCredentialProviderAsync(Texte.Waiting());
                }

                if (this.currentSecurityCode != null)
                {
                    await this.ShowCurrentSecurityCodeAsync(false);
                }
            }
            else
            {
                // On not ready, only the device is told; the credential provider is not messaged.
                this.PairedDevice?.SendStateMessageAsync(AmaState.AMA_STATE_CP_NOT_READY);
            }
        }

        /// <summary>
        /// Sends, in order, CONNECTED, then LOGIN_SUCCESS or LOGIN_FAILED, then CP readiness. The
        /// last send is not awaited, so the method may return before it finishes.
        /// </summary>
        public async Task SendActualStateAsync()
        {
            try
            {
                if (pairedDevice == null)
                {
                    Log.Debug("Resending of state cannot be done, paired device is NULL");
                    return;
                }

                await pairedDevice?.SendStateMessageAsync(AmaState.AMA_STATE_CONNECTED);
                if (LoginStateHolder.LoggedIn())
                {
                    await pairedDevice?.SendStateMessageAsync(AmaState.AMA_STATE_LOGIN_SUCCESS);
                }
                else
                {
                    await pairedDevice?.SendStateMessageAsync(AmaState.AMA_STATE_LOGIN_FAILED);
                }

                pairedDevice?.SendStateMessageAsync(this.credentialProviderReady
                    ? AmaState.AMA_STATE_CP_READY
                    : AmaState.AMA_STATE_CP_NOT_READY);
            }
            catch (Exception e)
            {
                Log.Warn($"Could not send actual state because of: {e.Message}, {e.StackTrace}");
                return;
            }
        }

        /// <summary>
        /// Clears both gate flags, so a pairing or disconnect interrupted before resume no longer
        /// blocks new pairing requests.
        /// </summary>
        public void OnResume()
        {
            Log.Debug("Resetting all connection state flags.");
            this.disconnecting = false;
            this.pairing = false;
        }

        public async void OnLockOrLogoff()
        {
            // The timer is stopped first so it cannot trigger a lock while the login state is
            // being reset.
            this.PairedDeviceTimeout.Stop();
            // With notification, a paired device gets LOGIN_FAILED and the credential provider
            // gets PairingComplete; with no paired device, the credential provider gets Waiting.
            await this.ResetLoginAsync(true);
        }

        /// <summary>
        /// The tray gets the system device id when connected or "null" when not. On reconnect, the
        /// device is told its state again and heartbeat detection is re-armed, which only acts
        /// while logged in with the device.
        /// </summary>
        public async void OnConnectionStateChange(bool connected)
        {
            if (pairedDevice == null)
            {
                return;
            }

            string state = connected ? pairedDevice.Connection.SystemDeviceId : "null";
            await GetSystrayClient().SendAsync(Encoding.UTF8.GetBytes(state));

            if (connected)
            {
                await InformDeviceOfPairingState(pairedDevice);
                StartHeartbeatDetection();
            }
        }

        public async void OnUnlockOrLogon()
        {
            // Marks the session logged in whatever the unlock method. loggedInWithAma is left as
            // it is, so after an unlock by other means the lock-on-loss paths stay off.
            LoginStateHolder.State = LoginState.LoggedIn;

            if (pairedDevice == null)
            {
                return;
            }

            // The device is told LOGGED_IN, and then its certificates and SSH keys are synced for
            // the current UPN.
            await SendLoginStateAsync(AmaState.AMA_STATE_LOGGED_IN);

            // Sync certificate from my paired device to registry
            new AmaCertificateSynchronization(this.PairedDevice?.DeviceId, this.Upn).SyncCertificates();
            new SSHKeyExporter().SyncCertificates(this.PairedDevice?.DeviceId, this.Upn);
        }

        public async Task ShowMessageAsync(string message)
        {
            await this.SendStateMessageToCredentialProviderAsync(message);
        }

        /// <summary>
        /// Stores the code so SetCpReady can show it again later, and builds a fresh QR image if QR
        /// mode is on.
        /// </summary>
        public async Task ShowSecurityCodeAsync(string securityCode)
        {
            currentSecurityCode = securityCode;
            await this.ShowCurrentSecurityCodeAsync(true);
        }

        /// <summary>
        /// In QR mode, the tray gets the success or failure message and the credential provider
        /// gets "hide". Then the temp image is deleted; File.Delete does not throw when the file is
        /// absent.
        /// </summary>
        public async Task ClearSecurityCodeAsync(bool keyExchangeSuccess)
        {
            Log.Trace("clearing security code in CP");
            currentSecurityCode = null;
            if (UseQrCodeForKeyExchange)
            {
                await ShowQrCode(false, keyExchangeSuccess); // will stop showing QR code image
                File.Delete(Environment.ExpandEnvironmentVariables(@"%temp%\AMA-keyexchange-qr.bmp"));
            }
        }

        /// <summary>
        /// Stops the login timeout first, so the timer cannot reset the state after the result is
        /// known.
        /// </summary>
        public async Task LoginAttemptComplete(bool success, string errorText)
        {
            LoginProcessTimeout.Stop();
            if (success)
            {
                LoginStateHolder.State = LoginState.LoggedIn;
                Log.Info("Login successful!");
                // Setting true starts heartbeat detection through the property setter.
                this.LoggedInWithAma = true;
                await SendLoginStateAsync(AmaState.AMA_STATE_LOGGED_IN);
                // Runs only after a successful login, using the UPN fetched at pairing.
                await this.InitFallbackIfAppropriate();
            }
            else
            {
                Log.Warn("Login failed!");
                LoginStateHolder.State = LoginState.NotLoggedIn;
                this.LoggedInWithAma = false;
                string errorCode = "cpUnknownError";
                string errorMessage = "Please find the failure reason on the PC-screen.";

                // errorText is expected as code|message: "abc|def" gives code abc and message def,
                // and "a|b|c" gives code a and message b. Text without '|' keeps the generic
                // defaults.
                string[] parts = errorText.Split('|');
                if (parts.Length > 1)
                {
                    errorCode = parts[0];
                    errorMessage = parts[1];
                }

                if (!this.loggedInStatusSent)
                {
                    await SendStateMessageToCredentialProviderAsync(Texte.LoginFailed());
                    await SendLoginErrorAsync(errorCode, errorMessage);
                }
            }

            // Touched on success and on failure, since either result is activity from the device.
            pairedDevice?.Touch();
        }

        /// <summary>
        /// Checks for a paired device and forwards the call unchanged. The crypto and key methods
        /// below follow the same pattern.
        /// </summary>
        public async Task<byte[]> GetCertificateAsync(byte[] serialAsBytes)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }

            return await pairedDevice.GetCertificateAsync(serialAsBytes);
        }

        public async Task<byte[]> SignAsync(byte[] data, bool? pinNeeded, string callingProcessName, int timeout)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }

            return await pairedDevice.SignAsync(data, pinNeeded, callingProcessName, timeout);
        }

        public async Task<byte[]> SignAsync(TaggedValueList data, string callingProcessName, int timeout)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }
            return await pairedDevice.SignAsync(data, callingProcessName, timeout);
        }

        public async Task<byte[]> DecryptAsync(TaggedValueList data, string callingProcessName, int timeout)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }
            return await pairedDevice.DecryptAsync(data, callingProcessName, timeout);
        }

        public async Task<byte[]> ExchangeKeyForKeyImport(byte[] pubKeyBytes)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }

            return await pairedDevice.ExchangeKeyForKeyImport(pubKeyBytes);
        }

        public async Task<string> ImportKeysAsync(TaggedValueList data, string callingProcessName)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }

            return await pairedDevice.ImportKeysAsync(data, callingProcessName);
        }

        public async Task<string> ImportCertificateAsync(TaggedValueList data, string callingProcessName)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }

            // A null name means nothing was imported, so the smartcard reader is sent "update"
            // only when a certificate name comes back.
            string certificateName = await pairedDevice.ImportCertificateAsync(data, callingProcessName);

            if (certificateName != null)
            {
                await this.OnVirtualAmaSmartcardUpdated();
            }
            return certificateName;
        }

        public async Task<string> DeleteCertificateAsync(TaggedValueList data, string callingProcessName)
        {
            if (pairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }
            // Same rule as import: the reader is sent "update" only when a certificate name is
            // returned.
            string certificateName = await pairedDevice.DeleteCertificateAsync(data, callingProcessName);

            if (certificateName != null)
            {
                await this.OnVirtualAmaSmartcardUpdated();
            }
            return certificateName;
        }

        /// <summary>
        /// Uses the property instead of the field; the getter returns the same field, so the
        /// behaviour is the same.
        /// </summary>
        public async Task<byte[]> Fido2OperationAsync(TaggedValueList data)
        {
            if (this.PairedDevice == null)
            {
                throw new NoPairedDeviceException();
            }

            return await this.PairedDevice.Fido2OperationAsync(data);
        }

        /// <summary>
        /// Stop then Start restarts the 5 s countdown, so PairedDeviceTimeout fires only after 5 s
        /// without readings. The value then goes to the watcher, which may call RssiDropped.
        /// </summary>
        public void RssiChanged(short rssi)
        {
            this.pairedDevice?.Touch();
            this.PairedDeviceTimeout.Stop();
            this.PairedDeviceTimeout.Start();

            this.rssiWatcher.Watch(rssi);
        }

        /// <summary>
        /// Starts the 10 s restore window only when a last connected device is known. If that
        /// device does not ask to pair again in time, OnRestoreTimeout may lock.
        /// </summary>
        public void WaitForConnectionRestore()
        {
            if (!string.IsNullOrEmpty(this.LastConnectedDeviceId))
            {
                Log.Info($"Start waiting for restoring connectino to last connected device [{this.LastConnectedDeviceId}]...");
                this.RestoreTimeout.Start();
            }
        }

        /// <summary>
        /// Sets the state back to NotLoggedIn so a login that never completes does not block the
        /// timeout and pairing checks. The timer is stopped because it auto-resets.
        /// </summary>
        internal void OnLoginProcessTimeout(object sender, EventArgs e)
        {
            Log.Warn($"Login did not finish within {Options.TIMEOUT_LOGIN_PROCESS} seconds, will change the loginInProgress-flag to false");
            LoginStateHolder.State = LoginState.NotLoggedIn;
            this.LoginProcessTimeout?.Stop();
        }

        /// <summary>
        /// While no device is paired, a login is running, a movement check is active or nobody is
        /// logged in, the timer is only re-armed. This keeps it polling every 5 s until a movement
        /// check is allowed.
        /// </summary>
        internal async void OnPairedDeviceTimeout(object sender, EventArgs e)
        {
            if (this.pairedDevice == null ||
                LoginStateHolder.State == LoginState.LoginProcessRunning ||
                this.pairedDevice.CheckingMovement ||
                !LoginStateHolder.LoggedIn())
            {
                this.PairedDeviceTimeout.Stop();
                this.PairedDeviceTimeout.Start();
                return;
            }

            Log.Debug($"{this.pairedDevice} Device seems to be out of range or stopped advertising.");
            // Decided before the await, so the lock choice reflects the state when the timeout
            // fired.
            bool performWorkstationLock = this.LoggedInWithAma && SystemConfiguration.GetInstance().ShouldLockOnScRemoval();
            try
            {
                // A stationary device re-arms the timer. A moved device either locks or only logs;
                // in the logging case the timer stays stopped until the next RSSI reading restarts
                // it.
                if (!await this.PairedDevice.CheckMovementAsync())
                {
                    this.PairedDeviceTimeout.Stop();
                    this.PairedDeviceTimeout.Start();
                }
                else if (performWorkstationLock)
                {
                    Log.Info("Paired device timed out. Unlocked using AMA and GPO for smartcardremoval is set to lock. Locking the workstation.");
                    this.LockWorkstation(true);
                }
                else
                {
                    Log.Info("Paired device timed out. Unlocked using other CP or GPO for smartcardremoval is not set to lock. NOT locking the workstation!");
                }
            }
            catch (NotConnectedException)
            {
                // An unreachable device cannot be notified, so it locks without notification, and
                // only when a lock is allowed.
                if (performWorkstationLock)
                {
                    this.LockWorkstation(false);
                }
            }
        }

        /// <summary>
        /// Forgets the last device either way. It locks without notification only when logged in
        /// with the device and the smartcard-removal setting asks for a lock.
        /// </summary>
        private void OnRestoreTimeout(object sender, EventArgs e)
        {
            this.LastConnectedDeviceId = null;
            Log.Info("Restoring the last connected device timed out.");
            if (this.LoggedInWithAma && SystemConfiguration.GetInstance().ShouldLockOnScRemoval()) // DEPENDING ON GPO!
            {
                Log.Trace("Unlocked using AMA. GPO for smartcardremoval is set to lock => Locking the workstation...");
                this.LockWorkstation(false);
            }
            else
            {
                Log.Trace("Unlocked using other CP or GPO for smartcardremoval is not set to lock. Not locking the workstation");
            }
        }

        /// <summary>
        /// Rejects requests during a disconnect, during another pairing, and from the paired device
        /// while a login is in progress. Other devices may still ask to pair during a login.
        /// </summary>
        private bool ShouldHandlePairingRequest(IConnection connection)
        {
            if (this.disconnecting)
            {
                Log.Debug("Disconnecting at the moment => no pairing request handling.");
                return false;
            }

            if (this.pairing)
            {
                Log.Debug("Pairing at the moment => no further pairing request handling.");
                return false;
            }

            if (LoginStateHolder.LoginIn())
            {
                if (connection.DeviceId == this.PairedDevice?.DeviceId)
                {
                    Log.Debug("Doing a login at the moment => no further pairing request handling.");
                    return false;
                }
            }

            return true;
        }

        private async Task InitFallbackIfAppropriate()
        {
            // Without a fallback, the successful login goes on; only a warning is logged.
            if (this.fallback == null)
            {
                Log.Warn("Fallback is null. Unable to initialize certificate for fallback!");
                return;
            }

            await this.fallback.InitFallbackForUserAsync(this.Upn);
        }

        /// <summary>
        /// async void, so callers do not wait for it. The timer is stopped first, the login is
        /// reset (optionally telling the device), and then the workstation is locked.
        /// </summary>
        private async void LockWorkstation(bool withNotification)
        {
            this.PairedDeviceTimeout.Stop();
            await this.ResetLoginAsync(withNotification);
            WorkstationLockHandler.GetInstance().LockWorkStation();
        }

        /// <summary>
        /// Does nothing when no device is paired.
        /// </summary>
        private async Task SendLoginStateAsync(AmaState state)
        {
            if (pairedDevice != null)
            {
                await pairedDevice.SendStateMessageAsync(state);
            }
        }

        /// <summary>
        /// Does nothing when no device is paired.
        /// </summary>
        private async Task SendLoginErrorAsync(string code, string message)
        {
            if (pairedDevice != null)
            {
                ErrorMessage errorMessage = new ErrorMessage
                {
                    Code = code,
                    Message = message
                };

                await pairedDevice.SendErrorMessageAsync(errorMessage);
            }
        }

        /// <summary>
        /// Clears all login state, including Upn, so the next login needs a fresh pairing to
        /// restore it.
        /// </summary>
        private async Task ResetLoginAsync(bool withNotification)
        {
            Log.Debug($"Resetting Login-Variables. Should notify device: {withNotification}.");
            LoginStateHolder.State = LoginState.NotLoggedIn;
            this.LoggedInWithAma = false;
            this.loggedInStatusSent = false;
            this.Upn = null;

            // Both operands are always evaluated. The branch runs only with a paired device and
            // withNotification true. A paired device with withNotification false falls into the
            // else branch and the credential provider shows Waiting.
            if ((this.pairedDevice != null) & withNotification)
            {
                await this.pairedDevice.SendStateMessageAsync(AmaState.AMA_STATE_LOGIN_FAILED);
                this.heartbeatDetector.ConnectionLost = null;
                this.heartbeatDetector.ConnectionReEstablished = null;
                await this.SendStateMessageToCredentialProviderAsync(Texte.PairingComplete());
            }
            else
            {
                await this.SendStateMessageToCredentialProviderAsync(Texte.Waiting());
            }

            // Stops the heartbeat on both branches, even after it was already stopped.
            heartbeatDetector.StopDetectingHeartbeat();
        }

        /// <summary>
        /// Runs the full pairing sequence on a new device object. The return value is whether the
        /// device is still connected at the end.
        /// </summary>
        private async Task<bool> InitPairedDevice(IConnection connection)
        {
            IAmaDevice device = await this.deviceFactory.GetDevice(connection, this);

            if (device.IsConnected)
            {
                await this.SendStateMessageToCredentialProviderAsync(Texte.ConnectingTo(device.DeviceName));

                // Read before the exchange, so the tray messages sent during it use the
                // first-exchange or renewal wording.
                IKeyStore keyStore = KeyStore.GetKeyStore(connection.DeviceId);
                if (keyStore != null)
                {
                    this.initialKeyExchange = keyStore.IsInitialKeyExchange();
                }

                bool keysExchanged = await device.DoKeyExchangeIfNecessary();
                // Called whatever the result, so the shown code is removed and the tray learns the
                // outcome.
                await this.ClearSecurityCodeAsync(keysExchanged);
                if (!keysExchanged)
                {
                    Log.Info($"{connection.DeviceId}: Key exchange failed, disposing device...");
                    await this.SendStateMessageToCredentialProviderAsync(Texte.Waiting());
                    device.Dispose();
                    return false;
                }

                // The device learns the connection and login state before the wait, and
                // DoFinalPairing tells it again.
                await this.InformDeviceOfPairingState(device);

                // Waits until the device reports Complete or Canceled.
                if (await this.DidKeyExchangeCompleteSuccessfully(device))
                {
                    await this.DoFinalPairing(device);
                }
                else
                {
                    await this.DismissPairing(device);
                }
            }

            return device.IsConnected;
        }

        /// <summary>
        /// Always sends CONNECTED and then exactly one login state, LOGIN_SUCCESS or LOGIN_FAILED,
        /// so the device also gets a state when nobody is logged in.
        /// </summary>
        private async Task InformDeviceOfPairingState(IAmaDevice device)
        {
            await device.SendStateMessageAsync(AmaState.AMA_STATE_CONNECTED);

            if (LoginStateHolder.LoggedIn())
            {
                await device.SendStateMessageAsync(AmaState.AMA_STATE_LOGIN_SUCCESS);
            }
            else
            {
                await device.SendStateMessageAsync(AmaState.AMA_STATE_LOGIN_FAILED);
            }
        }

        /// <summary>
        /// Sends UTF-16 text when the pipe is available. The returned bool is false both when the
        /// pipe is unavailable and when the send fails, and callers use it as credential provider
        /// readiness.
        /// </summary>
        private async Task<bool> SendStateMessageToCredentialProviderAsync(string message)
        {
            if (this.statusPipeClient.IsAvailable())
            {
                byte[] asBytes = Encoding.Unicode.GetBytes(message);
                return await this.statusPipeClient.SendAsync(asBytes);
            }

            return false;
        }

        /// <summary>
        /// In QR mode, it optionally rebuilds the QR bitmap from the full code and then tells the
        /// tray and credential provider to show it. Otherwise, only the last 8 characters go to the
        /// credential provider: a 12-character code shows characters 5 to 12.
        /// </summary>
        private async Task ShowCurrentSecurityCodeAsync(bool createQrCodeImage)
        {
            Log.Trace("showing security code in CP");
            if (UseQrCodeForKeyExchange)
            {
                if (createQrCodeImage)
                {
                    // create QR image
                    QRCodeGenerator qrGenerator = new QRCodeGenerator();
                    // ECC level Q, with 20 pixels per module in the bitmap below.
                    QRCodeData qrCodeData = qrGenerator.CreateQrCode(currentSecurityCode,
                        QRCodeGenerator.ECCLevel.Q);
                    QRCode qrCode = new QRCode(qrCodeData);
                    Bitmap qrCodeImage = qrCode.GetGraphic(20);

                    // permission for local system to view and delete the file 
                    FileSecurity qrSecurity = new FileSecurity();

                    // Turns off inheritance without copying the inherited rules, so only the two
                    // rules below apply to the file.
                    qrSecurity.SetAccessRuleProtection(true, false);
                    FileSystemAccessRule lsaPermission = new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        FileSystemRights.FullControl, AccessControlType.Allow);
                    // SetAccessRule replaces any rule for LocalSystem, while AddAccessRule below
                    // adds read access for authenticated users next to it.
                    qrSecurity.SetAccessRule(lsaPermission);

                    FileSystemAccessRule userReadPermission = new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                        FileSystemRights.Read, AccessControlType.Allow);
                    qrSecurity.AddAccessRule(userReadPermission);

                    // save image to file system
                    using (FileStream fileStream = File.Create(Environment.ExpandEnvironmentVariables(@"%temp%\AMA-keyexchange-qr.bmp"), 1024,
                        FileOptions.None, qrSecurity))
                    {
                        // The bitmap is written while the stream is open; the using block closes
                        // the file before ShowQrCode tells readers to load it.
                        qrCodeImage.Save(fileStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    // Disposed after the file is written; none of these objects is used after this
                    // point.
                    qrCodeImage.Dispose();
                    qrCode.Dispose();
                    qrCodeData.Dispose();
                    qrGenerator.Dispose();
                }

                // show QR code image
                await this.ShowQrCode(true);
            }
            else
            {
                // show security code
                await this.SendStateMessageToCredentialProviderAsync(Texte.SecurityCode(this.currentSecurityCode.Substring(this.currentSecurityCode.Length - 8)));
            }
        }

        /// <summary>
        /// The tray gets showQRCode or showRenewalCode when showing. When hiding, it gets a success
        /// text only if keyExchangeSuccessful is true; false or null gives keyExchangeFailure. The
        /// credential provider gets "show" or "hide".
        /// </summary>
        private async Task ShowQrCode(bool showQrCode, bool? keyExchangeSuccessful = null)
        {
            // send to systray
            this.GetSystrayClient();
            // GetSystrayClient is called above only so this field is created before it is read
            // here.
            if (this.systrayClient.IsAvailable())
            {
                Log.Debug($"This is an initial key exchange: {this.initialKeyExchange}");
                string state;
                if (showQrCode)
                {
                    state = this.initialKeyExchange ? "ama:showQRCode" : "ama:showRenewalCode";
                }
                else if (keyExchangeSuccessful == true)
                {
                    state = this.initialKeyExchange ? "ama:keyExchangeSuccess" : "ama:keyRenewalSuccess";
                }
                else
                {
                    state = "ama:keyExchangeFailure";
                }

                Log.Debug($"Sending '{state}' to systrayClient.");
                // ASCII for the tray pipe, while the credential provider and smartcard pipes get
                // UTF-16 text.
                byte[] asBytes = Encoding.ASCII.GetBytes(state);
                await this.systrayClient.SendAsync(asBytes);
            }

            // send to CP
            if (this.qrCodePipeClient.IsAvailable())
            {
                string id = showQrCode ? "show" : "hide";
                byte[] asBytes = Encoding.Unicode.GetBytes(id);

                await this.qrCodePipeClient.SendAsync(asBytes);
            }
        }

        /// <summary>
        /// With a known UPN, device certificates are first written to the registry unless the KSP
        /// registry value already names the expected provider; then certificate and SSH key sync
        /// run. The reader message is insert|deviceId|upn, and a null UPN gives insert|deviceId|
        /// with an empty last field.
        /// </summary>
        private async Task OnVirtualAmaSmartcardInserted()
        {
            if (Upn != null)
            {
                if (new RegistryService().Load(AmaCertificateSynchronization.KSP_REGISTRY_KEY) != "AirID VIRTUAL Key Storage Provider")
                {
                    await this.pairedDevice.SyncDeviceCertificatesWithRegistry(Upn, false);
                }
                new AmaCertificateSynchronization(this.PairedDevice?.DeviceId, this.Upn).SyncCertificates();
                new SSHKeyExporter().SyncCertificates(this.PairedDevice?.DeviceId, this.Upn); // sync keypair in case user has denied certain keys (and wants to use them now)
            }

            if (this.PairedDevice != null)
            {
                await this.SendMessageToSmartcardReaderAsync("insert|" + pairedDevice.DeviceId + "|" + Upn);
            }
        }

        /// <summary>
        /// Tells the smartcard reader to reload the virtual card after a certificate import or
        /// delete.
        /// </summary>
        private async Task OnVirtualAmaSmartcardUpdated()
        {
            await this.SendMessageToSmartcardReaderAsync("update");
        }

        /// <summary>
        /// Tells the smartcard reader the virtual card is gone, sent from the PairedDevice setter
        /// on null.
        /// </summary>
        private async Task OnVirtualAmaSmartcardRemoved()
        {
            await this.SendMessageToSmartcardReaderAsync("remove");
        }

        /// <summary>
        /// Sends UTF-16 text only when the pipe is available; otherwise the message is dropped
        /// without an error.
        /// </summary>
        private async Task SendMessageToSmartcardReaderAsync(string message)
        {
            if (this.smartcardPipeClient.IsAvailable())
            {
                byte[] asBytes = Encoding.Unicode.GetBytes(message);
                await this.smartcardPipeClient.SendAsync(asBytes);
            }
        }

        /// <summary>
        /// Polls every 10 ms and returns only after the state is Complete or Canceled. The result
        /// is true for Complete.
        /// </summary>
        private async Task<bool> DidKeyExchangeCompleteSuccessfully(IAmaDevice device)
        {
            while (device.KeyExchangeState != KeyExchangeState.Complete && device.KeyExchangeState != KeyExchangeState.Canceled)
            {
                await Task.Delay(10);
            }

            if (device.KeyExchangeState == KeyExchangeState.Complete)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The credential provider goes back to Waiting and the device is disposed; PairedDevice is
        /// not touched.
        /// </summary>
        private async Task DismissPairing(IAmaDevice device)
        {
            Log.Info($"{device.DeviceId}: Key exchange did not complete, disposing device...");
            await this.SendStateMessageToCredentialProviderAsync(Texte.Waiting());
            device.Dispose();
        }

        /// <summary>
        /// If the device disconnected during the exchange, it returns with PairedDevice unchanged.
        /// Otherwise the setter announces the pairing, the UPN is fetched, and then the smartcard
        /// insert is sent so that message carries the UPN.
        /// </summary>
        private async Task DoFinalPairing(IAmaDevice device)
        {
            await this.InformDeviceOfPairingState(device);
            if (device.IsConnected)
            {
                Log.Info($"Now paired with {device}.");

                this.PairedDevice = device;
            }
            else
            {
                return;
            }

            this.Upn = await this.PairedDevice.GetActualUpn();

            await this.OnVirtualAmaSmartcardInserted();
        }

        /// <summary>
        /// The disconnecting flag blocks pairing requests during teardown. The optional farewell
        /// message may fail without stopping the disposal, which always runs in the finally block.
        /// </summary>
        private async Task DisconnectPairedDeviceAsync(bool sendMessage)
        {
            if (this.pairedDevice != null)
            {
                this.disconnecting = true;
                try
                {
                    if (sendMessage)
                    {
                        Log.Info($"Disconnecting from '{pairedDevice}'");
                        await pairedDevice?.SendStateMessageAsync(AmaState.AMA_STATE_DISCONNECTED_BY_SERVICE);
                        Log.Info($"Disconnected from '{pairedDevice}'");
                    }

                }
                catch (Exception e)
                {
                    Log.Warn($"Disconnecting from paired device failed: {e.Message}");
                }
                finally
                {
                    this.pairedDevice?.Dispose();
                    // Through the setter, so the heartbeat stops and the credential provider, tray
                    // and smartcard reader are told.
                    this.PairedDevice = null;
                    this.disconnecting = false;
                }
            }
        }

        /// <summary>
        /// async void. The conditions are checked again after the 5 s delay, because the login or
        /// pairing may have changed in the meantime. Handlers are bound to whichever device is
        /// paired at that moment.
        /// </summary>
        private async void StartHeartbeatDetection()
        {
            // let the connection settle before performing the heartbeat
            await Task.Delay(5000);
            if (this.loggedInWithAma && this.pairedDevice != null)
            {
                this.PairedDeviceTimeout?.Start();
                heartbeatDetector.ConnectionLost = this.pairedDevice.OnConnectionLost;
                heartbeatDetector.ConnectionReEstablished = this.pairedDevice.OnConnectionReestablished;
                heartbeatDetector.StartDetectingHeartbeat(pairedDevice.Connection);
            }
        }

        /// <summary>
        /// Creates the tray pipe client on first use and returns the same instance afterwards.
        /// </summary>
        private IPipeClient GetSystrayClient()
        {
            if (systrayClient == null)
            {
                systrayClient = PipeClientFactory.GetInstance().GetClientForPipe("ixnolioSystrayPipe");
            }

            return systrayClient;
        }
    }
}
