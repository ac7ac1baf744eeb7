/*
 * Represents one remote device reached over an IConnection. Local requests for certificates,
 * signatures, decryption, key and certificate import or deletion, FIDO2, movement checks and UPN
 * lookups become request/response messages sent through an AmapClient, and incoming device
 * messages are dispatched in HandleReceivedMessageAsync. Instances come from CreateAsync, which
 * wires the connection and message events before connecting. Session PIN cache items decide
 * whether the device asks for a PIN, and each successful PIN-gated operation clears that item's
 * verification flag for later calls. A key exchange is coordinated through a TaskCompletionSource
 * that DoKeyExchangeIfNecessary awaits and the message handler completes, and a movement check
 * shares a cancellation source with the connection-lost handler.
 */
using AMAP;
using AMAP.Messages;
using AMAP.Security;
using IXNOLIO.AMA.DeviceService.AmaClient;
using IXNOLIO.AMA.DeviceService.Smartcard;
using IXNOLIO.AMA.DeviceService.Utils;
using IXNOLIO.AMA.Transport.Connection;
using AmaUtils;
using AmaUtils.Exceptions;
using NLog;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace IXNOLIO.AMA.DeviceService.Device
{
    /// <summary>
    /// One instance per connection; its certificate cache entries, key store and log lines are all
    /// keyed or tagged by DeviceId.
    /// </summary>
    internal class AmaDevice : IAmaDevice
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the single outstanding nonce handed out by HandleNonceRequest. A password login
        /// must echo it, and it is cleared after one successful match, so each nonce serves one
        /// login. While it is empty, every password login is rejected.
        /// </summary>
        public string ActualNonce { get; private set; } = String.Empty;
        /// <summary>
        /// Settable so another cache implementation can be supplied; every certificate lookup,
        /// addition and removal in this class goes through it, keyed by certificate name, DeviceId
        /// and a UPN.
        /// </summary>
        internal IAmaCertificateCache CertificateCache { get; set; } = new AmaCertificateCache();

        /// <summary>
        /// Upper layer this device reports to: UI messages, login and lock notifications,
        /// connection state changes, and the current UPN that several cache calls use as a key.
        /// </summary>
        private readonly IAmaClient amaClient;
        UserNotificationHelper userNotifications = new UserNotificationHelper();
        /// <summary>
        /// Obtained from SessionPinCache.GetInstance in the constructor;
        /// GetOrCreateSessionPinCacheItem is the only place here that reads from it or adds to it.
        /// </summary>
        SessionPinCache sessionPinCache;

        /// <summary>
        /// Replaced for every key-exchange round in DoKeyExchangeIfNecessary and completed by the
        /// message handler: true for a KeyExchangeResponse with a public key, false for an empty
        /// key, an ActualStateRequest or a NO_KEY state. The null-conditional calls cover messages
        /// that arrive before any exchange has started, and TrySetResult ignores a second
        /// completion of the same round.
        /// </summary>
        private TaskCompletionSource<bool> keyExchangeCompletionSource;
        /// <summary>
        /// Created per CheckMovementAsync call and kept in a field so OnConnectionLost can cancel a
        /// pending check, which then returns false instead of waiting for its timeout.
        /// </summary>
        CancellationTokenSource movementCheckCancellationTokenSource;

        //constructors
        private AmaDevice(IConnection connection, IAmaClient amaClient)
        {
            Connection = connection;
            // Subscribed before CreateAsync connects, so connection changes during the first
            // connect already update IsConnected and notify amaClient; Dispose removes both
            // handlers again.
            Connection.ConnectionLost += OnConnectionLost;
            Connection.ConnectionReEstablished += OnConnectionReestablished;
            DeviceId = connection.DeviceId;
            this.amaClient = amaClient;
            // Incoming device messages reach HandleReceivedMessageAsync through the delegate
            // attached on the next line.
            AmapClient = new AmapClient(connection.DeviceId, new AMAP.Receiver.MessageReceiver(), connection);
            AmapClient.MessageReceivedDelegate += HandleReceivedMessageAsync;

            sessionPinCache = SessionPinCache.GetInstance();
        }

        /// <summary>
        /// The only way to build an instance, since the constructor is private. IsConnected takes
        /// the result of the first ConnectAsync, and the instance is returned even when that result
        /// is false, so callers have to check IsConnected themselves.
        /// </summary>
        public static async Task<IAmaDevice> CreateAsync(IConnection connection, IAmaClient client)
        {
            AmaDevice instance = new AmaDevice(connection, client);

            instance.IsConnected = await connection.ConnectAsync();
            return instance;
        }

        //properties
        public bool IsConnected { get; internal set; }
        /// <summary>
        /// Set to null by Dispose; CheckMovementAsync is the only member here that reads it through
        /// a null-conditional check.
        /// </summary>
        public IConnection Connection { get; private set; }
        /// <summary>
        /// Updated through Touch at the start of most operations, so it reflects the last local use
        /// of the device.
        /// </summary>
        public DateTime LastActivity { get; set; }
        public string DeviceId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// True only while CheckMovementAsync is running; its finally block resets it whatever the
        /// outcome.
        /// </summary>
        public bool CheckingMovement { get;private set; }
        /// <summary>
        /// Drives the DoKeyExchangeIfNecessary loop: Complete and Canceled end it, while InProgress
        /// and Refresh stop RefreshKeyAsync from starting a second exchange.
        /// </summary>
        public KeyExchangeState KeyExchangeState { get; set; }

        internal IAmapClient AmapClient { get; set; }

        /// <summary>
        /// Dispatches each incoming message by its type and ignores types not listed. Because the
        /// method is async void, no caller can await the work started here.
        /// </summary>
        public async void HandleReceivedMessageAsync(AmaMessage message)
        {
            
            switch (message.Type)
            {
                case AmaMessageType.LoginWithCertificateRequest:
                    await HandleLoginWithCertificateRequest(message);
                    break;
                case AmaMessageType.LoginWithPasswordRequest:
                    await HandleLoginWithPasswordRequest((LoginWithPasswordRequest)message);
                    break;
                case AmaMessageType.ActualStateRequest:
                    Log.Info($"{this} Got request for actual state.");
                    // Releasing a pending round with false makes DoKeyExchangeIfNecessary send a
                    // fresh KeyExchangeRequest, because the state is still InProgress at that
                    // point.
                    keyExchangeCompletionSource?.TrySetResult(false);
                    await amaClient.SendActualStateAsync();
                    break;
                case AmaMessageType.NonceRequest:
                    Log.Info($"{this} Got request for nonce.");
                    await HandleNonceRequest((NonceRequest)message);
                    break;
                case AmaMessageType.State:
                    Log.Info($"{this} Received State {((StateMessage)message).State}");
                    // NO_KEY means the device has no usable key. Any pending round is released
                    // first. RefreshKeyAsync, which is not awaited, then starts a new exchange
                    // unless one is already in progress; in that case the released round simply
                    // retries inside the running loop.
                    if (((StateMessage)message).State == AmaState.NO_KEY)
                    {
                        Log.Debug($"{this} State is NO_KEY, will try to refresh keys...");
                        keyExchangeCompletionSource?.TrySetResult(false);
                        RefreshKeyAsync();
                    }
                    else if (((StateMessage)message).State == AmaState.WALKING)
                    {
                        Log.Debug($"{this} Got movement state WALKING for sequenceId {message.SequenceId}");

                        // Confirms the movement to the device, then marks the user as logged out
                        // and locks the workstation, in that order.
                        await SendStateMessageAsync(AmaState.DEVICE_MOVED);
                        LoginStateHolder.State = LoginState.NOT_LOGGED_IN;
                        WorkstationLockHandler.GetInstance().LockWorkStation();
                    }else if(((StateMessage)message).State == AmaState.Disconnect)
                    {
                        // IsConnected is cleared first so that sends through this instance made
                        // during HandleDisconnectFromDevice are skipped; Dispose then detaches and
                        // releases the connection.
                        IsConnected = false;
                        amaClient.HandleDisconnectFromDevice(this);
                        Dispose();
                    }
                    break;
                case AmaMessageType.LockRequest:
                    Log.Info($"{this} Received LockRequest");
                    amaClient.LockRequestReceived(this);
                    break;
                case AmaMessageType.KeyExchangeResponse:
                    Log.Info($"{this} Received KeyExchangeResponse");
                    // A non-empty device public key completes the shared secret in this device's
                    // key store. An empty key means the device declined, which sets Canceled and
                    // ends the DoKeyExchangeIfNecessary loop with false.
                    IKeyStore keyStore = KeyStore.GetKeyStore(DeviceId);

                    if (!String.IsNullOrEmpty(((KeyExchangeResponse)message).PubKey))
                    {
                        Log.Debug($"{this} Key is not null, will calculate shared secret...");
                        keyStore.CalculateAndStoreSharedSecret(((KeyExchangeResponse)message).PubKey);
                        // The state is set before the completion source is resolved, so the
                        // awaiting loop sees Complete when it checks its condition.
                        KeyExchangeState = KeyExchangeState.Complete;
                        keyExchangeCompletionSource?.TrySetResult(true);
                    }
                    else
                    {
                        Log.Debug($"{this} public key from device is null");

                        // The state is set before the completion source is resolved, so the
                        // awaiting loop sees Canceled and stops instead of retrying.
                        KeyExchangeState = KeyExchangeState.Canceled;
                        keyExchangeCompletionSource?.TrySetResult(false);

                        await amaClient.ShowMessageAsync(Texte.Waiting());
                    }
                    break;

                case AmaMessageType.AuthenticationRequired:
                    Log.Info($"{this} Received AuthenticationRequired message");

                    AuthenticationRequiredMessage authRequiredMessage = (AuthenticationRequiredMessage)message;
                    // The prompt is shown only while someone is logged in. SignAsync and the other
                    // PIN-gated operations hide it by their request's SequenceId when they finish.
                    if (LoginStateHolder.LoggedIn())
                    {
                        userNotifications.ShowAuthenticationRequiredMessage(authRequiredMessage.SignatureRequestSequenceNumber);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Sends the local machine name and system UUID without waiting for an acknowledgement;
        /// SendMessageAsync skips the send while disconnected.
        /// </summary>
        public async Task SendMachineNameAsync()
        {

            Touch();
            Log.Info($"{this} Sending machine name");

            MachineNameMessage machineNameMessage = new MachineNameMessage() {
                MachineName = Environment.MachineName,
                Uuid = SystemConfiguration.GetInstance().SystemUuid.ToString()
            };

            // Fire-and-forget: failures are logged inside SendMessageAsync and never reach the
            // caller.
            await SendMessageAsync(machineNameMessage);
        }

        /// <summary>
        /// The certificate name arrives as UTF-16 bytes (Encoding.Unicode). The cache is checked
        /// first, and only a miss costs a round trip to the device; the device's answer is then
        /// cached as an AMA certificate under DeviceId and the client's current UPN.
        /// </summary>
        public async Task<byte[]> GetCertificateAsync(byte[] certificateNameAsBytes)
        {
            Touch();

            RegistryService registryService = new RegistryService();
            // When the registry value equals the provider name compared here, every cached
            // certificate for this device and UPN except the requested one is evicted first.
            // Example: cache {A, B} and request B removes A, and B is then served from the cache.
            var kspName = registryService.Load(AmaCertificateSynchronization.KSP_REGISTRY_KEY);

            if (kspName == "AirID VIRTUAL Key Storage Provider")
            {
                List<string> cachedCerts = CertificateCache.GetStoredCertificateNames(DeviceId, amaClient.Upn);
                foreach (string certName in cachedCerts)
                {
                    if (certName != Encoding.Unicode.GetString(certificateNameAsBytes))
                    {
                        CertificateCache.RemoveCertificate(certName, DeviceId, amaClient.Upn);
                    }
                }
            }

            string certificateName = Encoding.Unicode.GetString(certificateNameAsBytes);

            // The lookup happens after any eviction above, so with that provider only the
            // requested entry can still be found.
            AmaCertificateCacheEntry cachedCertEntry = CertificateCache.GetCertificate(certificateName, this.DeviceId, this.amaClient.Upn);

            if (cachedCertEntry != null)
            {
                Log.Debug($"{this} Requested certificate is already in cache, won't request it from mobile.");
                return cachedCertEntry.Certificate;
            }

            Log.Info($"{this} Sending certificate request for {certificateName}");

            CertificateRequest getCertificateRequest = new CertificateRequest { SerialNo = certificateName };
            // This source is never cancelled here, so the wait lasts as long as
            // SendWaitingForResponseAsync itself allows.
            CancellationTokenSource getCertificateCancellationTokenSource = new CancellationTokenSource();

            // The reply is cast directly, so a reply of any other message type throws
            // InvalidCastException to the caller and nothing is cached.
            CertificateResponse response = (CertificateResponse)await AmapClient.SendWaitingForResponseAsync(getCertificateRequest, getCertificateCancellationTokenSource.Token);

            // IsAmaCert is always true for entries added through this path;
            // GetCertificateWithTaggedValuesAsync takes the flag from the device instead.
            AmaCertificateCacheEntry cacheEntry = new AmaCertificateCacheEntry { Certificate = response.Certificate, IsAmaCert = true };
            CertificateCache.AddCertificate(certificateName, this.DeviceId, this.amaClient.Upn, cacheEntry);

            return response.Certificate;
        }

        /// <summary>
        /// Same cache-first flow as GetCertificateAsync, but keyed by a plain string and without
        /// provider-based eviction; the cache entry keeps the device's IsAmaCert and KeySpec.
        /// SyncDeviceCertificatesWithRegistry uses this to fetch certificates it has not cached
        /// yet.
        /// </summary>
        public async Task<byte[]> GetCertificateWithTaggedValuesAsync(string certName)
        {
            Touch();

            AmaCertificateCacheEntry cachedCert = CertificateCache.GetCertificate(certName, DeviceId, amaClient.Upn);

            if (cachedCert != null)
            {
                Log.Debug($"{this} Returning cached certificate.");
                return cachedCert.Certificate;
            }

            Log.Info($"{this} Sending certificate request for {certName}");

            CertificateRequestWithTaggedValues getCertificateRequest = new CertificateRequestWithTaggedValues { CertName = certName };
            CancellationTokenSource getCertificateCancellationTokenSource = new CancellationTokenSource();

            CertificateResponseWithTaggedValues response = (CertificateResponseWithTaggedValues) await AmapClient.SendWaitingForResponseAsync(getCertificateRequest, getCertificateCancellationTokenSource.Token);

            // KeySpec and IsAmaCert come from the device reply, so later users of the cache see
            // what the device reported.
            AmaCertificateCacheEntry cacheEntry = new AmaCertificateCacheEntry { Certificate = response.Certificate, IsAmaCert = response.IsAmaCert, KeySpec = response.KeySpec };
            CertificateCache.AddCertificate(certName, DeviceId, amaClient.Upn, cacheEntry);

            return response.Certificate;
        }

        /// <summary>
        /// data is UTF-8 text of the form name|payload, optionally followed by |hashAlgorithm and
        /// |sessionPin. Example: 'CertA|hello|SHA256|1234' yields SerialNo 'CertA', Data = UTF-8
        /// bytes of 'hello', HashAlgorithm 'SHA256' and session PIN '1234'. At least two fields are
        /// required, and since Split cuts at every '|', the payload itself cannot contain one.
        /// </summary>
        public async Task<byte[]> SignAsync(byte[] data, bool? pinNeeded, string callingProcessName, int timeout)
        {
            Touch();
            Log.Info($"{this}: Sending sign request from '{callingProcessName}' {(pinNeeded == true ? "" : "not ")}requiring PIN.");

            // Only the second field becomes the signed data; it is re-encoded from the decoded
            // string instead of being copied from the raw input bytes.
            string[] dataArray = Encoding.UTF8.GetString(data).Split('|');
            string certificateName = dataArray[0];
            byte[] messageData = Encoding.UTF8.GetBytes(dataArray[1]);
            
            SignatureRequest signMessage = new SignatureRequest{ SerialNo = certificateName, Data = messageData, PinNeeded = pinNeeded, ProcessName = callingProcessName };
            if (dataArray.Length > 2)
            {
                signMessage.HashAlgorithm = dataArray[2];
            }

            // indicates to use cached session pin from pin window
            SessionPinCacheItem sessionPinCacheItem = null;
            // Only when a session PIN is present do the cache item's process name and verification
            // flag replace the values the caller passed; without one, pinNeeded and
            // callingProcessName are sent unchanged.
            if (dataArray.Length > 3)
            {
                string sessionPin = dataArray[3];

                sessionPinCacheItem = GetOrCreateSessionPinCacheItem(sessionPin, callingProcessName);
                // Runs before the item's values are copied into the request, so a whitelisted
                // process already sends PinNeeded false.
                CheckIfProcessIsWhitelisted(sessionPinCacheItem);

                signMessage.ProcessName = sessionPinCacheItem.ProcessName;
                signMessage.PinNeeded = sessionPinCacheItem.VerificationNeeded;
            }

            // timeout is in milliseconds. Unlike the tagged-value overload, this method does not
            // catch OperationCanceledException, so a timeout reaches the caller.
            CancellationTokenSource getSignatureCancellationTokenSource = new CancellationTokenSource(timeout);
            SignatureResponse signResponse;

            try
            {
                signResponse = (SignatureResponse) await AmapClient.SendWaitingForResponseAsync(signMessage, getSignatureCancellationTokenSource.Token);
            }
            finally
            {
                // Runs on success, timeout or failure, so the authentication prompt raised for
                // this request's SequenceId is always hidden.
                userNotifications.HideAuthenticationRequiredMessage(signMessage.SequenceId);
            }

            // lower to next pin request if cached, once the phone has signed
            if (sessionPinCacheItem != null)
            {
                // Set only after a reply was received without an exception; this overload does not
                // check a nonce.
                sessionPinCacheItem.VerificationNeeded = false;
            }

            Log.Info($"{this}: Received signature.");

            return signResponse.Signature;
        }

        /// <summary>
        /// Reads the certificate name, data, hash algorithm, PSS salt length and session PIN from
        /// the tagged list. An error reply, a nonce mismatch or a timeout returns null; other
        /// exceptions propagate to the caller.
        /// </summary>
        public async Task<byte[]> SignAsync(TaggedValueList data, string callingProcessName, int timeout)
        {
            Touch();
            Log.Info($"{this}: Sending tagged value sign request from '{callingProcessName}'");

            string sessionPin = data.GetUtf8String(TLVs.SESSION_PIN);
            SessionPinCacheItem sessionPinCacheItem = GetOrCreateSessionPinCacheItem(sessionPin, callingProcessName);
            // Must run before the request is built, because a whitelisted process clears
            // VerificationNeeded and the request then carries PinNeeded false.
            CheckIfProcessIsWhitelisted(sessionPinCacheItem);

            CancellationTokenSource source = new CancellationTokenSource(timeout);
            // A fresh random 64-bit nonce from SecureRandom ties the reply to this request; a
            // reply carrying a different nonce is rejected below.
            SignatureRequestWithTaggedValues signatureRequest = new SignatureRequestWithTaggedValues
            {
                CertName = data.GetUtf8String(TLVs.CERTIFICATE_NAME), Data = data.GetBytes(TLVs.DATA), HashAlgorithm = data.GetUtf8String(TLVs.HASH_ALGORITHM), 
                PssSaltLen = data.GetBytes(TLVs.PSS_SALT_LENGTH), ProcessName = sessionPinCacheItem.ProcessName, PinNeeded = sessionPinCacheItem.VerificationNeeded,
                Nonce = new SecureRandom().NextLong()
            };

            try
            {
                // timeout is in milliseconds and covers only the wait for this one reply.
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(signatureRequest, source.Token);

                // An ErrorMessage is checked before the cast, so a device-side refusal returns
                // null instead of throwing.
                if(response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: RSA Signature failed: {errorResponse.Message}");
                    return null;
                }

                SignatureResponseWithTaggedValues signResponse = (SignatureResponseWithTaggedValues) response;

                if(signResponse.Nonce != signatureRequest.Nonce)
                {
                    Log.Error($"{this}: Nonces did not match!");
                    return null;
                }
                
                // Verification is waived for later calls with this session PIN only after a
                // signature with a matching nonce; the string overload clears it once the
                // signature has arrived.
                sessionPinCacheItem.VerificationNeeded = false;

                Log.Info($"{this}: Received signature.");
                return signResponse.Signature;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: RSA Signature timed out.");
                return null;
            }
            finally
            {
                userNotifications.HideAuthenticationRequiredMessage(signatureRequest.SequenceId);
            }
        }

        /// <summary>
        /// Mirrors the tagged-value SignAsync: whitelist check, a random nonce, null on an error
        /// reply, nonce mismatch or timeout, and VerificationNeeded cleared only after a matching
        /// reply. The result is the DecryptionResponse's plaintext.
        /// </summary>
        public async Task<byte[]> DecryptAsync(TaggedValueList data, string callingProcessName, int timeout)
        {
            Touch();
            Log.Info($"{this}: Sending decryption request from '{callingProcessName}'");

            string sessionPin = data.GetUtf8String(TLVs.SESSION_PIN);
            SessionPinCacheItem sessionPinCacheItem = GetOrCreateSessionPinCacheItem(sessionPin, callingProcessName);
            CheckIfProcessIsWhitelisted(sessionPinCacheItem);

            CancellationTokenSource source = new CancellationTokenSource(timeout);
            DecryptionRequest decryptionRequest = new DecryptionRequest
            {
                CertName = data.GetUtf8String(TLVs.CERTIFICATE_NAME), Ciphertext = data.GetBytes(TLVs.CRYPTOGRAM), RsaPaddingAlgo = data.GetUtf8String(TLVs.RSA_PADDING_ALGO),
                OaepLabel = data.GetBytes(TLVs.OAEP_LABEL), ProcessName = sessionPinCacheItem.ProcessName, PinNeeded = sessionPinCacheItem.VerificationNeeded,
                Nonce = new SecureRandom().NextLong()
            };

            try
            {
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(decryptionRequest, source.Token);

                if (response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: RSA Decryption failed: {errorResponse.Message}");
                    return null;
                }

                // Any reply that is not an ErrorMessage is assumed to be a DecryptionResponse;
                // another type makes the cast throw.
                if (((DecryptionResponse) response).Nonce != decryptionRequest.Nonce)
                {
                    Log.Warn($"{this}: Nonces in request and response were not equal!");
                    return null;
                }

                // Clearing the flag on the shared cache item lets later calls with the same
                // session PIN send PinNeeded false.
                sessionPinCacheItem.VerificationNeeded = false;

                Log.Info($"{this}: Decryption completed.");
                return ((DecryptionResponse)response).Plaintext;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: RSA Decryption timed out.");
                return null;
            }
            finally
            {
                userNotifications.HideAuthenticationRequiredMessage(decryptionRequest.SequenceId);
            }
        }

        /// <summary>
        /// Sends the local ECDH public key and returns the device's key, with a fixed 10-second
        /// timeout. Unlike the other operations, it checks the reply type explicitly and returns
        /// null for anything that is neither an ErrorMessage nor a KeyImportKeyExchangeResponse.
        /// </summary>
        public async Task<byte[]> ExchangeKeyForKeyImport(byte[] pubKeyBytes)
        {
            Log.Info($"{this}: Exchanging transportkey for key import.");

            KeyImportKeyExchangeRequest keyExchangeRequest = new KeyImportKeyExchangeRequest { PublicEcdhKey = pubKeyBytes };

            CancellationTokenSource source = new CancellationTokenSource(10000);

            try
            {
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(keyExchangeRequest, source.Token);

                if (response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: Keyexchange for certificateimport failed: {errorResponse.Message}");
                    return null;
                }

                if (response is KeyImportKeyExchangeResponse keyExchangeResponse)
                {
                    Log.Info($"{this}: Exchanging transportkey completed.");
                    return keyExchangeResponse.PublicEcdhKey;
                }

                Log.Warn($"{this}: Invalid responsetype for keyexchange: {response.GetType()}");
                return null;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: Exchange of transport key timed out.");
                return null;
            }
        }

        /// <summary>
        /// Brings the cached certificate list for DeviceId and upn in line with the device. With
        /// ignoreCache, a new CardInfo is used instead of the cached one, so the cached cache
        /// version is not sent with the request.
        /// </summary>
        public async Task SyncDeviceCertificatesWithRegistry(string upn, bool ignoreCache)
        {
            Touch();

            Log.Info($"{this}: Syncing certificates from device with registry.");
            CardInfo cardInfo = ignoreCache ? new CardInfo() : CertificateCache.GetCardInfo(DeviceId, upn);

            CertificateListRequest certificateListRequest = new CertificateListRequest { User = amaClient.Upn, CacheVersion = cardInfo.CacheVersion };

            try
            {
                CancellationTokenSource source = new CancellationTokenSource(20000);

                // The 20-second token covers only this list request; the certificate fetches below
                // use their own tokens.
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(certificateListRequest, source.Token);

                if (response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: Retrieving list of all certificates failed: {errorResponse.Message}");
                    return ;
                }

                CertificateListResponse certificateListResponse = (CertificateListResponse)response;

                // The cache version is compared as raw bytes, so it is logged in hex for
                // comparison with the cached value.
                Log.Trace("response cache version: " + BitConverter.ToString(certificateListResponse.CacheVersion));

                // data on card (cache version) was changed from native transport, other transports or via webinterface => 
                // load data from card into cache
                if (!certificateListResponse.CacheVersion.SequenceEqual(cardInfo.CacheVersion))
                {
                    // Only the cache version is stored here. The certificate names are reconciled
                    // separately below, whether or not the version changed.
                    Log.Debug("updating card info (or so it seems)");
                    cardInfo.CacheVersion = certificateListResponse.CacheVersion;
                    CertificateCache.SetCardInfo(cardInfo, DeviceId, upn);
                }

                // A null name list leaves the cached certificates untouched.
                if (certificateListResponse.CertificateNames != null)
                {
                    List<string> certificateNames = certificateListResponse.CertificateNames;
                    List<string> storedCertificateNames = CertificateCache.GetStoredCertificateNames(DeviceId, upn);

                    // Set differences decide the work. Example: the device reports {A, B} and the
                    // cache holds {B, C}; A is fetched and cached, C is removed, and B is left as
                    // it is.
                    List<string> newCertificates = certificateNames.Except(storedCertificateNames).ToList();
                    List<string> certificatesDeletedOnDevice = storedCertificateNames.Except(certificateNames).ToList();

                    foreach (string certificateName in newCertificates)
                    {
                        // Awaited one at a time, so the fetches run in sequence; each one caches
                        // its result through GetCertificateWithTaggedValuesAsync.
                        await GetCertificateWithTaggedValuesAsync(certificateName);
                    }

                    foreach (string certificateName in certificatesDeletedOnDevice)
                    {
                        // Removes only the cache entry; nothing is sent to the device for these
                        // names.
                        CertificateCache.RemoveCertificate(certificateName, DeviceId, upn);
                    }
                }

                Log.Info($"{this}: Syncing certificates completed.");
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: certificate list request timed out.");
            }
        }

        /// <summary>
        /// Builds a KeyImportRequest from the tagged list, then replaces its process name and PIN
        /// flag with the session PIN item's values, so the CALLING_PROCESS and PIN_NEEDED values
        /// read while building it are overwritten. No whitelist check runs, so a session PIN seen
        /// for the first time always sends PinNeeded true. The imported key is not added to the
        /// certificate cache.
        /// </summary>
        public async Task<string> ImportKeysAsync(TaggedValueList data, string callingProcessName)
        {
            Touch();
            Log.Info($"{this}: Importing keys...");

            string sessionPin = data.GetUtf8String(TLVs.SESSION_PIN);
            string certName;
            KeyImportRequest keyImportRequest = CreateKeyImportRequest(data, out certName);

            SessionPinCacheItem sessionPinCacheItem = GetOrCreateSessionPinCacheItem(sessionPin, callingProcessName);
            keyImportRequest.ProcessName = sessionPinCacheItem.ProcessName;
            keyImportRequest.PinNeeded = sessionPinCacheItem.VerificationNeeded;

            // Allows 30 seconds for the device, which may first ask the user for the PIN.
            CancellationTokenSource source = new CancellationTokenSource(30000);
            try
            {
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(keyImportRequest, source.Token);

                if(response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: Certificateimport failed: {errorResponse.Message}");
                    return null;
                }

                string returnedCertName = ((KeyImportResponse)response).CertName;

                // The device must echo the name it was sent, ignoring case. Example: sent
                // 'MyCert', returned 'mycert' succeeds; returned 'OtherCert' gives null, and
                // VerificationNeeded stays set.
                if(!string.Equals(certName, returnedCertName, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn($"{this}: Certificateimport failed somehow, returned name does not match the one I sent!");
                    return null;
                }

                // Cleared only after the echoed name matched, so a failed import still requires
                // verification next time.
                sessionPinCacheItem.VerificationNeeded = false;
                Log.Info($"{this}: Importing keys completed.");
                return returnedCertName;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: Import of keys timed out.");
                return null;
            }
            finally
            {
                userNotifications.HideAuthenticationRequiredMessage(keyImportRequest.SequenceId);
            }
        }

        /// <summary>
        /// Same flow as ImportKeysAsync for a DER-encoded certificate. After a matching echo, it
        /// also caches the certificate bytes that were sent as a non-AMA entry with the KEY_SPEC
        /// byte. The entry is keyed by the name the device returned and the UPN from the tagged
        /// list rather than amaClient.Upn.
        /// </summary>
        public async Task<string> ImportCertificateAsync(TaggedValueList data, string callingProcessName)
        {
            Touch();
            Log.Info($"{this}: Importing certificate...");

            string sessionPin = data.GetUtf8String(TLVs.SESSION_PIN);
            string certName;
            CertImportRequest certImportRequest = CreateImportRequest(data, out certName);

            SessionPinCacheItem sessionPinCacheItem = GetOrCreateSessionPinCacheItem(sessionPin, callingProcessName);
            certImportRequest.ProcessName = sessionPinCacheItem.ProcessName;
            certImportRequest.PinNeeded = sessionPinCacheItem.VerificationNeeded;

            CancellationTokenSource source = new CancellationTokenSource(30000);
            try
            {
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(certImportRequest, source.Token);

                if (response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: Certificateimport failed: {errorResponse.Message}");
                    return null;
                }

                string returnedCertName = ((CertImportResponse)response).CertName;

                if (!string.Equals(certName, returnedCertName, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn($"{this}: Certificateimport failed somehow, returned name does not match the one I sent!");
                    return null;
                }

                sessionPinCacheItem.VerificationNeeded = false;
                // The cached bytes are the ones sent in the request, not bytes returned by the
                // device.
                AmaCertificateCacheEntry cacheEntry = new AmaCertificateCacheEntry { Certificate = certImportRequest.Certificate, IsAmaCert = false, KeySpec = data.GetByte(TLVs.KEY_SPEC) };
                CertificateCache.AddCertificate(returnedCertName, DeviceId, data.GetUtf8String(TLVs.UPN), cacheEntry);
                Log.Info($"{this}: Importing certificate completed.");
                return returnedCertName;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: Import of certificate timed out.");
                return null;
            }
            finally
            {
                userNotifications.HideAuthenticationRequiredMessage(certImportRequest.SequenceId);
            }
        }

        /// <summary>
        /// Deletes the certificate on the device, then drops the cache entry for the returned name
        /// under the UPN from the tagged list. The same echo rule as the imports applies, and no
        /// whitelist check runs.
        /// </summary>
        public async Task<string> DeleteCertificateAsync(TaggedValueList data, string callingProcessName)
        {
            Touch();
            Log.Info($"{this}: Deleting certificate...");

            string sessionPin = data.GetUtf8String(TLVs.SESSION_PIN);
            string certName = data.GetUtf8String(TLVs.CERTIFICATE_NAME);

            SessionPinCacheItem sessionPinCacheItem = GetOrCreateSessionPinCacheItem(sessionPin, callingProcessName);
            CancellationTokenSource source = new CancellationTokenSource(30000);
            DeleteCertificateRequest deleteCertificateRequest = new DeleteCertificateRequest
            {
                CertName = certName, ProcessName = sessionPinCacheItem.ProcessName, PinNeeded = sessionPinCacheItem.VerificationNeeded
            };

            try
            {
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(deleteCertificateRequest, source.Token);

                if (response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: Deleting certificate failed: {errorResponse.Message}");
                    return null;
                }

                string returnedCertName = ((DeleteCertificateResponse)response).CertName;

                if (!string.Equals(certName, returnedCertName, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warn($"{this}: DeleteCertificateRequest failed somehow, returned name does not match the one I sent!");
                    return null;
                }

                sessionPinCacheItem.VerificationNeeded = false;
                // Runs only after the device confirmed the same name, so a refused or timed-out
                // delete leaves the cache entry in place.
                CertificateCache.RemoveCertificate(returnedCertName, DeviceId, data.GetUtf8String(TLVs.UPN));
                Log.Info($"{this}: Deleting certificate completed.");
                return returnedCertName;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: Deleting certificate timed out.");
                return null;
            }
            finally
            {
                userNotifications.HideAuthenticationRequiredMessage(deleteCertificateRequest.SequenceId);
            }
        }

        /// <summary>
        /// Sends the FIDO2 payload with its SHA-256 digest and a random nonce, allowing 60 seconds.
        /// The reply must carry the same nonce and a digest equal to the SHA-256 of its own
        /// payload; otherwise the method returns null. No session PIN is involved.
        /// </summary>
        public async Task<byte[]> Fido2OperationAsync(TaggedValueList data)
        {
            Touch();
            Log.Info($"{this}: FIDO2 operation starting...");

            byte[] fido2Payload = data.GetBytes(TLVs.FIDO2_PAYLOAD);

            CancellationTokenSource source = new CancellationTokenSource(60000);

            var hashProvider = SHA256.Create();
            var hash = hashProvider.ComputeHash(fido2Payload);

            Fido2Request fido2Request = new Fido2Request
            {
                Fido2Payload = fido2Payload, HashDigest = hash, Nonce = new SecureRandom().NextLong()
            };

            try
            {
                // An ErrorMessage is checked before the cast to Fido2Response, so a device-side
                // failure returns null instead of throwing.
                AmaMessage response = await AmapClient.SendWaitingForResponseAsync(fido2Request, source.Token);

                if (response is ErrorMessage errorResponse)
                {
                    Log.Warn($"{this}: Fido2 operation failed: {errorResponse.Message}");
                    return null;
                }

                Fido2Response fido2Response = (Fido2Response) response;

                if (fido2Response.Nonce != fido2Request.Nonce)
                {
                    Log.Error($"{this}: Nonces did not match!");
                    return null;
                }

                // check hash
                var hashCalculator = SHA256.Create();
                // The reply's digest is checked against the reply's own payload, not the
                // request's, so it detects a returned payload that does not match the digest
                // attached to it.
                var calculatedHash = hashCalculator.ComputeHash(fido2Response.Fido2Payload);

                if(!calculatedHash.SequenceEqual(fido2Response.HashDigest))
                {
                    Log.Error($"{this}: Wrong hash digest!");
                    return null;
                }

                Log.Info($"{this}: FIDO2 operation completed.");
                return fido2Response.Fido2Payload;
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"{this}: Fido2 operation timed out.");
                return null;
            }
        }

        // New commands
        #region
        public async Task SendStateMessageAsync(AmaState state)
        {
            // Checked here as well as in the send helpers, so Touch and the log line are skipped
            // for a disconnected device.
            if (!IsConnected)
            {
                Log.Trace($"{this} Not connected, skipping sending...");
                return;
            }

            Touch();

            StateMessage stateMessage = new StateMessage{ State = state };
            Log.Info($"{this} Sending state {state} (message id: {stateMessage.SequenceId})");
            // LOCKED is sent without waiting for an acknowledgement; every other state waits up to
            // the two seconds of SendMessageExpectingAcknowledgeAsync. In both cases failures are
            // only logged.
            if (state == AmaState.LOCKED)
            {
                await SendMessageAsync(stateMessage);
            }
            else
            {
                await SendMessageExpectingAcknowledgeAsync(stateMessage);
            }
        }
        /// <summary>
        /// Unlike SendStateMessageAsync, this neither calls Touch nor checks IsConnected itself;
        /// the send helper skips the send while disconnected.
        /// </summary>
        public async Task SendErrorMessageAsync(ErrorMessage msg)
        {
            Log.Info($"{this} Sending error message with code '{msg.Code}'.");

            await SendMessageExpectingAcknowledgeAsync(msg);
        }
        #endregion

        /// <summary>
        /// Touches the device. Call this method if the device was used in any way, to keep it active.
        /// </summary>
        public void Touch()
        {
            LastActivity = DateTime.Now;
        }

        /// <summary>
        /// Asks the device whether it has moved and returns true only for WALKING. While
        /// reconnecting or after cancellation it returns false, and a disposed channel
        /// (ObjectDisposedException) returns true. If no answer arrives within 10 seconds, the
        /// pending request is cancelled and NotConnectedException is thrown.
        /// </summary>
        public async Task<bool> CheckMovementAsync()
        {
            // avoid race conditions and abortion of request after reconnect
            if (Connection?.Reconnecting ?? false)
            {
                Log.Debug($"{this} Re-establishing connection at the moment => No movement checks as they wrongly may timeout.");
                return false;
            }

            // Set only after the reconnect check, so an early return never leaves the flag set.
            CheckingMovement = true;

            MovedRequest movedRequest = new MovedRequest();
            byte movedRequestSequenceId = movedRequest.SequenceId;

            Log.Debug($"[{this}]: Sending MovedRequest with sequenceId {movedRequestSequenceId}");

            try
            {
                // Stored in the field before the send so that OnConnectionLost can cancel this
                // very wait.
                this.movementCheckCancellationTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = movementCheckCancellationTokenSource.Token;

                // The reply is assumed to be a StateMessage; any state other than WALKING counts
                // as not moved.
                StateMessage movementResult = (StateMessage) await AmapClient.SendWaitingForResponseAsync(movedRequest, cancellationToken).TimeoutAfter(10000);
                Log.Debug($"[{this}]: Got state {movementResult.State}");

                if (movementResult.State == AmaState.WALKING)
                {
                    return true;
                }

                return false;
            }
            catch (TimeoutException)
            {
                Log.Info($"{this} Waiting for movement check {movedRequestSequenceId} result timed out!");
                // Cancels the request that is still pending once the 10-second limit has passed.
                this.movementCheckCancellationTokenSource.Cancel();
                throw new NotConnectedException();
            }
            catch (ObjectDisposedException e)
            {
                Log.Warn($"{this} Could not write to characteristic because of {e.Message}");
                // A disposed channel is reported as moved.
                return true;
            }
            catch (OperationCanceledException)
            {
                Log.Info($"{this} Check for movement has been canceled!");
                return false;
            }
            finally
            {
                CheckingMovement = false;
            }
        }

        /// <summary>
        /// Detaches both connection handlers, disposes the connection and sets it to null.
        /// AmapClient and the key store are left as they are.
        /// </summary>
        public void Dispose()
        {
            Log.Debug($"[{this}] Disposing ...");

            Connection.ConnectionLost -= OnConnectionLost;
            Connection.ConnectionReEstablished -= OnConnectionReestablished;
            Connection.Dispose();
            Connection = null;

            Log.Debug($"[{this}] Disposing finished.");
        }

        public void OnConnectionLost()
        {
            // IsConnected goes false before amaClient is notified, so sends made during that
            // notification are skipped. Cancelling the movement source makes a pending
            // CheckMovementAsync return false, and any exception from Cancel is logged instead of
            // raised.
            IsConnected = false;
            
            amaClient.OnConnectionStateChange(false);
            try
            {
                Log.Debug($"{this} Lost connection. Will cancel potential movement requests.");
                movementCheckCancellationTokenSource?.Cancel();
            }
            catch(Exception e)
            {
                Log.Warn(e, $"{this} Cancellation of movementcheck failed: {e.Message}"); 
            }
        }

        public void OnConnectionReestablished()
        {
            Log.Trace($"{this} Connection has been reestablished.");
            // Mirrors OnConnectionLost: the flag is restored before amaClient is told, so sends
            // triggered by the notification go out.
            IsConnected = true;
            amaClient.OnConnectionStateChange(true);
        }

        public override string ToString()
        {
            // The hash code tells apart instances that share a DeviceId in the logs.
            return $"[Remote device: {DeviceId}, Hash: {GetHashCode()}]";
        }

        /// <summary>
        /// Waits at most one second. The result is null on a timeout or when the reply is not a
        /// UpnResponse, and the log line reports only whether the UPN is empty, not the UPN itself.
        /// </summary>
        public async Task<String> GetActualUpn()
        {
            Log.Debug($"Requesting actual upn...");
            String result = null;
            UpnRequest upnRequest = new UpnRequest();

            CancellationTokenSource source = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                if(await AmapClient.SendWaitingForResponseAsync(upnRequest, source.Token) is UpnResponse upnResponse)
                {
                    result = upnResponse.Upn;
                }
            }
            catch (OperationCanceledException)
            {
                Log.Warn($"Requesting upn timed out.");
            }

            Log.Debug($"Actual upn is {(String.IsNullOrEmpty(result) ? "" : "NOT ")}empty.");
            return result;
        }

        /// <summary>
        /// When the key store needs renewal, loops until the state is Complete or Canceled. Each
        /// round sets InProgress, creates a new completion source, sends a KeyExchangeRequest,
        /// shows the security code and waits up to 30 seconds. A false completion that leaves the
        /// state unchanged (ActualStateRequest, NO_KEY) repeats the round. Any exception, a
        /// timed-out wait included, sets Canceled and returns false.
        /// </summary>
        public async Task<bool> DoKeyExchangeIfNecessary()
        {
            try
            {
                IKeyStore keyStore = KeyStore.GetKeyStore(DeviceId);

                if (keyStore.KeyRenewalRequired())
                {
                    // The condition is checked before the first round, so a state that is already
                    // Complete skips the exchange even when renewal is required; RefreshKeyAsync
                    // sets Refresh beforehand so that at least one round runs.
                    while (KeyExchangeState != KeyExchangeState.Complete && KeyExchangeState != KeyExchangeState.Canceled)
                    {
                        KeyExchangeState = KeyExchangeState.InProgress;
                        // Created before the request is sent, so a quick response completes this
                        // round's source and not the previous, already finished one.
                        keyExchangeCompletionSource = new TaskCompletionSource<bool>();

                        Log.Trace($"{this} Keyrenewal required, will do keyexchange.");

                        string publicUncompressedAsBase64 = keyStore.GetDHPublicUncompressedAsBase64();

                        // In QR-code mode the request carries an empty key, and the local public
                        // key is passed only to ShowSecurityCodeAsync.
                        var keyExchangeMessage = new KeyExchangeRequest() { PubKey = "" };

                        if (!amaClient.UseQrCodeForKeyExchange)
                        {
                            keyExchangeMessage.PubKey = publicUncompressedAsBase64;
                        }

                        Log.Trace($"{this} Sending keyexchangerequest.");

                        await SendMessageAsync(keyExchangeMessage);

                        Log.Trace($"{this} Showing security code message.");
                        await amaClient.ShowSecurityCodeAsync(publicUncompressedAsBase64);

                        await keyExchangeCompletionSource.Task.TimeoutAfter(30000);
                    }

                    // The loop ends only in Complete or Canceled, so this is true exactly when the
                    // device supplied a key.
                    return KeyExchangeState == KeyExchangeState.Complete;
                }
                else
                {
                    KeyExchangeState = KeyExchangeState.Complete;
                    return true;
                }
            }
            catch (Exception e)
            {
                // Any failure here, whether from the key store, a send or the 30-second wait, ends
                // the exchange as Canceled.
                Log.Error(e, $"{this} Could not initialize keystore because of {e.Message}");

                KeyExchangeState = KeyExchangeState.Canceled;

                return false;
            }
        }

        /// <summary>
        /// Does nothing while an exchange is InProgress or already in Refresh, so repeated NO_KEY
        /// messages start at most one refresh. Otherwise it removes the stored key, sets Refresh so
        /// the exchange loop runs, and finally tells amaClient to clear the security code, passing
        /// whether the exchange succeeded.
        /// </summary>
        private async void RefreshKeyAsync()
        {
            if (KeyExchangeState != KeyExchangeState.InProgress && KeyExchangeState != KeyExchangeState.Refresh)
            {
                KeyStore.GetKeyStore(DeviceId).RemoveKey();

                Log.Trace($"{this} Refreshing keys...");

                KeyExchangeState = KeyExchangeState.Refresh;

                bool keyExchangeSuccess = await DoKeyExchangeIfNecessary();

                await amaClient.ClearSecurityCodeAsync(keyExchangeSuccess);
            }
        }

        /// <summary>
        /// PIN_NEEDED counts as true only for the exact string "1". ImportCertificateAsync
        /// overwrites ProcessName and PinNeeded afterwards, so only the name and certificate bytes
        /// read here are sent as they are.
        /// </summary>
        private CertImportRequest CreateImportRequest(TaggedValueList data, out string certName)
        {
            certName = data.GetUtf8String(TLVs.CERTIFICATE_NAME);
            byte[] derEncodedCertificate = data.GetBytes(TLVs.CERTIFICATE);
            string processName = data.GetUtf8String(TLVs.CALLING_PROCESS);
            bool pinNeeded = data.GetUtf8String(TLVs.PIN_NEEDED) == "1";

            CertImportRequest certImportRequest = new CertImportRequest
            {
                CertName = certName, Certificate = derEncodedCertificate, ProcessName = processName, PinNeeded = pinNeeded
            };

            return certImportRequest;
        }

        /// <summary>
        /// Only the first byte of KEY_SPEC is used, and keyspec stays 0 when the tag yields null.
        /// As with CreateImportRequest, the process name and PIN flag read here are replaced by the
        /// caller.
        /// </summary>
        private KeyImportRequest CreateKeyImportRequest(TaggedValueList data, out string certName)
        {
            certName = data.GetUtf8String(TLVs.CERTIFICATE_NAME);
            byte[] wrappedKey = data.GetBytes(TLVs.WRAPPED_KEY);
            byte[] keyspecArray = data.GetBytes(TLVs.KEY_SPEC);
            byte keyspec = default;
            if(keyspecArray != null)
                keyspec = keyspecArray[0];
            byte[] rsaModulus = data.GetBytes(TLVs.RSA_MODULUS);
            byte[] eccPublicKey = data.GetBytes(TLVs.ECC_PUBLIC_KEY);
            byte[] rsaExponent = data.GetBytes(TLVs.RSA_EXPONENT);
            string processName = data.GetUtf8String(TLVs.CALLING_PROCESS);
            string upn = data.GetUtf8String(TLVs.UPN);
            bool pinNeeded = data.GetUtf8String(TLVs.PIN_NEEDED) == "1";

            KeyImportRequest keyImportRequest = new KeyImportRequest
            {
                CertName = certName, Upn = upn, WrappedKey = wrappedKey, KeySpec = keyspec, RsaModulus = rsaModulus, EccPublicKey = eccPublicKey, RsaExponent = rsaExponent,
                ProcessName = processName, PinNeeded = pinNeeded
            };

            return keyImportRequest;
        }

        /// <summary>
        /// Looks up the cache item by session PIN. A missing item is created with the caller's
        /// process name and VerificationNeeded true, then stored, so the first operation with a new
        /// PIN asks for verification. Because the stored item is the same object that is returned,
        /// the callers' later changes to VerificationNeeded update the cached entry directly.
        /// </summary>
        private SessionPinCacheItem GetOrCreateSessionPinCacheItem(string sessionPin, string defaultProcessName)
        {
            SessionPinCacheItem sessionPinCacheItem = sessionPinCache.GetSessionPin(sessionPin);

            if (sessionPinCacheItem == null)
            {
                Log.Trace("No cache entry found! Creating new entry for process " + defaultProcessName + " - verification required");
                sessionPinCacheItem = new SessionPinCacheItem { Pin = sessionPin, ProcessName = defaultProcessName, VerificationNeeded = true };
                sessionPinCache.AddPin(sessionPinCacheItem);
            }
            else
            {
                Log.Trace("Found cache entry for process " + sessionPinCacheItem.ProcessName + " - verification" + (sessionPinCacheItem.VerificationNeeded ? "" : " NOT") + " required");
            }

            return sessionPinCacheItem;
        }

        /// <summary>
        /// Waives verification only when it is still needed, the user logged in with AMA, and the
        /// registry value ProcessWhitelist is a non-empty regex matching the whole process name,
        /// ignoring case. Example: the pattern 'abc' against 'ABC' waives verification; against
        /// 'abcd' the match covers 3 of 4 characters, so verification stays. A regex error is
        /// logged and leaves verification required.
        /// </summary>
        private void CheckIfProcessIsWhitelisted(SessionPinCacheItem sessionPinCacheItem)
        {
            // To support calls from i.e. IIS no pin-check is executed in case of COM and user logged in via AIRID
            if (sessionPinCacheItem.VerificationNeeded)
            {
                if (amaClient.LoggedInWithAma)
                {
                    RegistryService registryService = new RegistryService();

                    String processWhitelist = registryService.Load("ProcessWhitelist");

                    if (processWhitelist.Length != 0)
                    {
                        try
                        {
                            Match match = Regex.Match(sessionPinCacheItem.ProcessName, processWhitelist, RegexOptions.IgnoreCase);
                            // A match as long as the whole name must start at index 0, so this
                            // requires the pattern to cover the full name.
                            if (match.Success && match.Length == sessionPinCacheItem.ProcessName.Length)
                            {
                                sessionPinCacheItem.VerificationNeeded = false;
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "matching process name with whitelist failed!");
                        }
                    }
                }          
            }
        }

        /// <summary>
        /// Builds the login payload '1|upn|serialNo' in UTF-16; for example, upn 'u@x' and serial
        /// 'S1' give '1|u@x|S1'. The certificate is fetched before the login is forwarded, so it is
        /// already cached when the login is handled.
        /// </summary>
        private async Task HandleLoginWithCertificateRequest(AmaMessage message)
        {
            string upn = ((LoginWithCertificateRequest)message).Upn;
            string serialNo = ((LoginWithCertificateRequest)message).SerialNo;
            string data = "1" + "|" + upn + "|" + serialNo;

            byte[] loginData = Encoding.Unicode.GetBytes(data);

            await amaClient.ShowMessageAsync(Texte.RetrievingCert());
            // Set before GetCertificateAsync, which keys the certificate cache by amaClient.Upn.
            amaClient.Upn = upn;
            await GetCertificateAsync(Encoding.Unicode.GetBytes(serialNo));

            await amaClient.LoginRequestReceived(this, loginData);
        }

        private async Task HandleLoginWithPasswordRequest(LoginWithPasswordRequest loginRequest)
        {
            // Rejects the login when no nonce is outstanding or the echoed nonce differs, using an
            // ordinal, case-sensitive comparison. The ErrorMessage reuses the request's SequenceId
            // so the device can match it.
            if (string.IsNullOrEmpty(ActualNonce) || !string.Equals(loginRequest.Nonce,  ActualNonce))
            {
                Log.Warn($"{this} Attempt to login with invalid nonce. Expected: {ActualNonce} => received: {loginRequest.Nonce}");
                AmaMessage error = new ErrorMessage
                {
                    SequenceId = loginRequest.SequenceId, Code = "030001", Message = "Nonce does not match!"
                };
                await SendMessageExpectingAcknowledgeAsync(error);
                return;
            }

            // Cleared before the login is forwarded, so the same nonce cannot be used for a second
            // login.
            ResetNonce();

            // Password payload: '0|user|password' in UTF-16, the same layout as the certificate
            // login but with '0' as its first field.
            string data = "0" + "|" + loginRequest.User + "|" + loginRequest.Password;
            byte[] loginData = Encoding.Unicode.GetBytes(data);
            amaClient.Upn = loginRequest.User;
            await amaClient.LoginRequestReceived(this, loginData);
        }

        private void ResetNonce()
        {
            ActualNonce = String.Empty;
        }

        private async Task HandleNonceRequest(NonceRequest request)
        {
            // Four random bytes become eight uppercase hex digits: bytes 0A FF 10 03 give
            // '0A-FF-10-03' from BitConverter, then '0AFF1003'. A new request replaces any earlier
            // nonce, so only the latest one is accepted.
            byte[] nonceBytes = new byte[4];
            new SecureRandom().NextBytes(nonceBytes);
            ActualNonce = BitConverter.ToString(nonceBytes).Replace("-", String.Empty);

            var nonceResponse = new NonceResponse
            {
                SequenceId = request.SequenceId,
                Nonce = ActualNonce
            };

            // The response reuses the request's SequenceId so the device can pair it with its
            // NonceRequest.
            await SendMessageExpectingAcknowledgeAsync(nonceResponse);
        }

        //Sending
        private async Task SendMessageExpectingAcknowledgeAsync(AmaMessage message)
        {
            // Waits up to two seconds for any reply to the message and discards it. Neither a
            // timeout nor any other failure reaches the caller; both are only logged.
            if (!IsConnected)
            {
                Log.Trace($"{this} Not connected, skipping sending...");
                return;
            }

            Log.Debug($"{this} Sending message of type {message.Type} expecting acknowledge for sequence {message.SequenceId}");

            try
            {
                CancellationTokenSource cancellationSource = new CancellationTokenSource(2000);
                await AmapClient.SendWaitingForResponseAsync(message, cancellationSource.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Debug($"{this} Did not receive acknowledge of message {message.SequenceId} in time.");
            }
            catch(Exception e)
            {
                Log.Warn($"{this} Could not send message {message.SequenceId} because of :{e.Message} {e.StackTrace}.");
            }
        }

        private async Task SendMessageAsync(AmaMessage message)
        {
            // Fire-and-forget send with a token that is never cancelled. Every exception is logged
            // and swallowed: NullReferenceException and ObjectDisposedException at warning level,
            // everything else as an error.
            if (!IsConnected)
            {
                Log.Trace($"{this} Not connected, skipping sending...");
                return;
            }

            try
            {
                CancellationTokenSource cancellationSource = new CancellationTokenSource();
                await AmapClient.SendAsync(message, cancellationSource.Token);
            }
            catch (Exception e) when (e is NullReferenceException || e is ObjectDisposedException)
            {
                Log.Warn($"{this} Something went really wrong ({e.Message}), will restart client.");
            }
            catch (Exception e)
            {
                Log.Error(e, $"{this} Could not send message {message.SequenceId} because of :{e.Message}."); 
            }
        }
    }
}
