/*
 * Sets up and maintains a TPM-backed fallback logon for one user, identified by a UPN.
 * InitFallbackForUserAsync first initializes TpmAccess. It then lets
 * RenewFallbackAuthenticationIfNeeded replace an expired STP secret on both the TPM key and the
 * server, and checks registry settings to decide whether a fallback certificate is due. When one
 * is due, a new 4-byte secret protects the key in a PKCS#10 request that goes over SCEP to the CA
 * URL the server returned; the issued certificate is stored in the LocalMachine My store and its
 * expiry in the registry. Once the server accepts the new secret, the renew flag and the previous
 * certificate are removed, and a background logon uses the secret's hex form as its PIN.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Fallback.GARTARO;
using Fallback.Enroll;
using Fallback.Logon;
using Fallback.Registry;
using Fallback.TPM;
using Fallback.Util;
using static AmaUtils.ByteArrayToHexExtension;
using static AmaUtils.HexStringToByteExtension;
using NLog;

namespace Fallback
{
    public class Fallback : IFallback
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These collaborators are fixed at construction: the parameterless constructor creates the
        /// real implementations, and the other constructor accepts substitutes.
        /// </summary>
        private readonly IGartaroServerClient serverClient;
        private readonly IScepClient scepClient;
        private readonly IPkcs10Builder pkcs10Builder;

        /// <summary>
        /// These three are created on first use when they have not been set through the internal
        /// setters, so fakes must be injected before any public call.
        /// </summary>
        private IRegistryService registryService;
        private ILogonHelper logonHelper;
        private IKeyStorage keyStorage;

        public Fallback()
        {
            serverClient = new AmaServerClient();
            scepClient = new ScepClient();
            // This TpmKeyStorage instance belongs to the PKCS#10 builder and is separate from the
            // keyStorage field, which creates its own TpmKeyStorage when renewal needs one.
            pkcs10Builder = new Pkcs10Builder(new TpmKeyStorage());
        }


        public Fallback(IGartaroServerClient serverClient, IScepClient scepClient, IPkcs10Builder pkcs10Builder)
        {
            this.serverClient = serverClient;
            this.scepClient = scepClient;
            this.pkcs10Builder = pkcs10Builder;
        }

        /// <summary>
        /// Renews only when the recorded STP usage time is older than StpMaxValidity hours and the
        /// server host answers a ping. It fetches the secret the server currently holds, switches
        /// the TPM key from that secret to a fresh one, and clears the usage time only after the
        /// server has stored the fresh one.
        /// </summary>
        public async Task RenewFallbackAuthenticationIfNeeded(string upn)
        {
            // The part before the first '@' is the registry key prefix for this user; a UPN
            // without '@' is used whole.
            string usernameWithoutDomain = upn.Split('@')[0];
            if (IsStpStillValid(usernameWithoutDomain))
            {
                return;
            }

            string amaServerUriString = GetConfigStringProperty("AmaServerUri");
            if (!IsAmaServerAvailable(amaServerUriString))
            {
                return;
            }

            // The fresh secret is generated before the server is contacted, but it takes effect
            // only if the key-auth change below succeeds.
            byte[] newStpData = GenerateKeyProtectionStp();
            string newStpDataAsString = newStpData.ToHex();

            Log.Debug("Requesting old invalid STP...");

            GetStpParameters parameters = new GetStpParameters()
            {
                Hostname = Environment.MachineName
            };
            // The server answers with the secret as hex text, which ToByteArray turns back into
            // bytes; an odd-length answer throws there.
            string oldStpAsString = await serverClient.RequestOldStp(upn, amaServerUriString, parameters);

            Log.Debug("Got old invalid STP...");

            byte[] oldStpData = oldStpAsString.ToByteArray();

            if (keyStorage == null)
            {
                keyStorage = new TpmKeyStorage();
            }

            Log.Info("Changing STP to new value...");

            // After this call the TPM key accepts only the new secret, so if the following send
            // fails the key is changed back to the value the server holds. A failed change leaves
            // the renewal pending for the next run.
            if (!keyStorage.ChangeKeyAuth(upn, oldStpData, newStpData))
            {
                return;
            }

            Log.Info("STP successful changed");

            bool newStpSuccessfullyStored =
                await SendStpToAmaServer(upn, newStpDataAsString, amaServerUriString);

            if (newStpSuccessfullyStored)
            {
                Log.Info("New STP successfully transferred, now resetting StpTime-value...");
                // registryService is already set here, because IsStpStillValid loaded through it.
                // With StpTime gone, later runs treat the STP as unused and skip renewal until
                // that value is written again.
                registryService.Remove(usernameWithoutDomain + "/StpTime");
            }
            else
            {
                // Rolls the key back to the secret the server still holds. The result is not
                // checked, so a failed rollback shows up only in ChangeKeyAuth's error log.
                keyStorage.ChangeKeyAuth(upn, newStpData, oldStpData);
            }
        }

        /// <summary>
        /// Every exception in this flow, including those from renewal, certificate import and
        /// logon, is logged and not rethrown, so the returned task always completes normally.
        /// </summary>
        public async Task InitFallbackForUserAsync(string upn)
        {
            try
            {
                // TpmAccess is initialized first because both the renewal and the key creation
                // behind the PKCS#10 request go through it.
                InitializeTpm();
                await RenewFallbackAuthenticationIfNeeded(upn);

                string usernameWithoutDomain = upn.Split('@')[0];

                // Renewal runs before this check, so an expired STP is renewed even when no
                // certificate is due.
                if (!ShouldRequestFallbackCertificate(usernameWithoutDomain))
                {
                    // Nothing to do, when no fallback has to be created or renewed
                    Log.Info("Should not request fallback certificate. => skip");
                    return;
                }

                // The old certificate's serial is captured before the new certificate is stored.
                // Afterwards both would match this UPN lookup, and the old one could no longer be
                // told apart.
                X509Certificate2 existingFallbackCertificate =
                    CertApiWrapper.GetExistingFallbackCertificate(upn);

                string existingFallbackSerial = existingFallbackCertificate?.SerialNumber;

                Log.Trace("Existing fallback-certificate has serial " + existingFallbackSerial);

                // A fresh secret for the new key, passed to BuildPkcs10; it is unrelated to the
                // secret that renewal may have just set on the old key.
                byte[] keyProtectionStp = GenerateKeyProtectionStp();
                string amaServerUri = GetConfigStringProperty("AmaServerUri");

                await RequestAndStoreCertificate(upn, amaServerUri, keyProtectionStp, usernameWithoutDomain);

                string keyProtectionStpAsString = keyProtectionStp.ToHex();

                // As in the renewal path, the renew flag and the old certificate are kept when the
                // server does not store the new secret; the logon below uses the new key regardless.
                if (await SendStpToAmaServer(upn, keyProtectionStpAsString, amaServerUri))
                {
                    RemoveForceRenewalFlag(usernameWithoutDomain);

                    CertApiWrapper.RemoveOldFallbackCertificateIfExists(existingFallbackSerial);
                }

                // The PIN is the 8-character hex form of the 4-byte secret, for example
                // "0AFF1234".
                DoBackgroundLogin(upn, keyProtectionStpAsString);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Initializing of fallback failed: {e}");
                // We do not handle the exception here...
            }
        }

        /// <summary>
        /// This setter and the two below replace the lazily created dependencies and must be called
        /// before the public methods to take effect.
        /// </summary>
        internal void SetLogonHelper(ILogonHelper helper)
        {
            logonHelper = helper;
        }

        internal void SetKeyStorage(IKeyStorage keyStorageToUse)
        {
            keyStorage = keyStorageToUse;
        }

        internal void SetRegistryService(IRegistryService fake)
        {
            registryService = fake;
        }


        /// <summary>
        /// Returns the server's own success flag; Hostname tells the server which machine's key the
        /// secret belongs to.
        /// </summary>
        private async Task<bool> SendStpToAmaServer(string upn, string keyProtectionStpAsString, string amaServerUri)
        {
            Log.Info("Sending STP to helpdesk...");

            SaveStpParameters saveStpParameters =
                new SaveStpParameters()
                {
                    Hostname = Environment.MachineName, Stp = keyProtectionStpAsString
                };
            return await serverClient.SendTpmStp(upn, amaServerUri, saveStpParameters);
        }

        /// <summary>
        /// Returns true when no usage time is stored, because the STP is then treated as unused.
        /// Otherwise validity ends StpMaxValidity hours after the usage time. Example: used at
        /// 08:00 with "24", it is still valid at 07:59 the next day and is renewed at 08:01. A
        /// missing or non-numeric StpMaxValidity leaves maxValidity at 0, so validity ends at the
        /// usage time itself.
        /// </summary>
        private bool IsStpStillValid(string username)
        {
            // A stored value that is not 16 bytes makes ToDateTime throw, and that exception
            // propagates to the caller.
            byte[] stpTimeByte = GetConfigBinaryProperty(username + "/StpTime");
            if (stpTimeByte == null || stpTimeByte.Length == 0)
            {
                //No usage time detected.
                Log.Info("No usage time detected, STP seems to be unused.");
                return true;
            }

            DateTime stpUsageTime = stpTimeByte.ToDateTime();
            string maxValidityString = GetConfigStringProperty("StpMaxValidity");

            Int32.TryParse(maxValidityString, out int maxValidity);

            DateTime validUntil = stpUsageTime.AddHours(maxValidity);

            if (DateTime.Now <= validUntil)
            {
                //Daten sind noch gültig
                Log.Info("STP is still vaild.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// The host part of an invalid or relative AmaServerUri makes the Uri constructor throw. A
        /// host that cannot be resolved makes Ping.Send throw rather than return a reply, and a
        /// host that drops ICMP counts as offline.
        /// </summary>
        private bool IsAmaServerAvailable(string amaServerUriString)
        {
            Uri amaServerUri = new Uri(amaServerUriString);
            string amaServerHostFromUri = amaServerUri.Host;

            PingReply pingReply;
            using (Ping ping = new Ping())
            {
                pingReply = ping.Send(amaServerHostFromUri);
            }
            if (pingReply?.Status == IPStatus.Success)
            {
                Log.Info("Seems I'm online");
                return true;
            }

            Log.Info("Seems I'm offline.");
            return false;
        }

        private void InitializeTpm()
        {
            Log.Debug("Initializing TPM...");
            TpmAccess.Initialize();
            Log.Debug("TPM initialized.");
        }

        /// <summary>
        /// Four bytes from the cryptographic RNG give 2^32 possible secrets, which become 8 hex
        /// characters when sent or used as the PIN.
        /// </summary>
        private byte[] GenerateKeyProtectionStp()
        {
            using (var rngCsp = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                byte[] otpRandomness = new byte[4];
                rngCsp.GetBytes(otpRandomness);
                return otpRandomness;
            }
        }

        /// <summary>
        /// Steps run in order: get an OTP and CA URL from the server, take the subject from the
        /// user's non-fallback certificate, build and submit the request, then store the
        /// certificate and record its expiry.
        /// </summary>
        private async Task RequestAndStoreCertificate(string upn, string amaServerUri, byte[] keyProtectionStp,
            string usernameWithoutDomain)
        {
            var amaParams = await serverClient.RequestOtp(upn, amaServerUri);

            //Build PKCS10 with OTP and Make
            X509Certificate2 mobileCertificate = CertApiWrapper.GetMobileCertificate(upn);
            // Without a matching user certificate, the subject name passed to the builder is null.
            X500DistinguishedName commonname = mobileCertificate?.SubjectName;


            byte[] pkcs10 =
                pkcs10Builder.BuildPkcs10(
                    commonname?.Name, 
                    upn, 
                    amaParams.Otp,
                    keyProtectionStp);

            byte[] certificateAsBytes = scepClient.CreateAndSubmitCsrFromPkcs10(amaParams.CaUrl, pkcs10);

            Log.Debug("Received certificate for " + upn + ": " + Convert.ToBase64String(certificateAsBytes));

            //Put certificate with same CN/UPN into MY-Location (Fallbackzertifikat)
            CertApiWrapper.PropagateCertToStore(certificateAsBytes, "IXNOLIO Fallback Key Storage Provider",
                "IXNOLIO/" + usernameWithoutDomain);

            // The recorded expiry decides on later runs whether ShouldRequestFallbackCertificate
            // asks for a new certificate.
            SaveCertificateValidTo(certificateAsBytes, usernameWithoutDomain);
        }

        /// <summary>
        /// The domain comes from the UPN and is null when the UPN has no '@'.
        /// </summary>
        private void DoBackgroundLogin(string upn, string pin)
        {
            string domain = GetDomainFromUpn(upn);
            if (logonHelper == null)
            {
                logonHelper = new LogonHelper();
            }
            logonHelper.LogonUser(upn, domain, pin);
        }

        /// <summary>
        /// "user@corp" yields "corp"; with several '@' characters, only the piece after the first
        /// one is returned.
        /// </summary>
        private string GetDomainFromUpn(string upn)
        {
            string[] split = upn.Split('@');
            if (split.Length > 1)
            {
                return split[1];
            }

            return null;
        }

        private void RemoveForceRenewalFlag(string usernameWithoutDomain)
        {
            registryService.Remove(usernameWithoutDomain + "/FallbackRenew");
        }

        /// <summary>
        /// NotAfter is saved as the text of DateTime.ToBinary, so DateTime.FromBinary in
        /// ShouldRequestFallbackCertificate restores the same value and Kind. registryService is
        /// already set by the earlier configuration loads.
        /// </summary>
        private void SaveCertificateValidTo(byte[] certificateAsBytes, string usernameWithoutDomain)
        {
            Log.Info("Saving validTo for fallback certificate to registry as user " + Environment.UserName + "...");

            var certificate = CertApiWrapper.GetCertificateFromBytes(certificateAsBytes);

            if (certificate == null)
            {
                Log.Warn("Could not read certificate. No validTo will be saved!");
            }
            else
            {
                string binaryTime = certificate.NotAfter.ToBinary().ToString();
                registryService.Store(usernameWithoutDomain + "/FallbackValidTo", binaryTime);

                Log.Info("Successfully saved validTo for fallback certificate to registry.");
            }
        }

        /// <summary>
        /// Checks run in order: InitFallback empty or "0" disables everything; FallbackRenew "1"
        /// forces a request; a missing or non-numeric FallbackValidTo forces a request; otherwise a
        /// request is made when fewer than 42 days remain. Example: with validTo 30 days away,
        /// Now+42 days is later and a request is made; with 60 days left, none is made.
        /// </summary>
        private bool ShouldRequestFallbackCertificate(string usernameWithoutDomain)
        {
            //Soll Fallback initialisiert werden?
            string shouldInitFallback = GetConfigStringProperty("InitFallback");
            // Any value other than empty or "0" enables the fallback.
            if (string.IsNullOrEmpty(shouldInitFallback) || string.Equals("0", shouldInitFallback))
            {
                //Ausdrücklich nicht erlaubt
                Log.Info("Creation of fallback ist disabled by gpo");
                return false;
            }

            string forceRenew = GetConfigStringProperty(usernameWithoutDomain + "/FallbackRenew");
            // Only exactly "1" forces a request; "true" or "yes" fall through to the expiry check.
            if (!string.IsNullOrEmpty(forceRenew) && string.Equals("1", forceRenew))
            {
                //Wenn forceRenew=true -> immer neu holen
                return true;
            }

            //Wenn kein ForceRenew sondern nur PeriodicRenew, muss noch anhand der aktuellen Zeit und des Zertifikationsablauftermins geprüft werden ob erneut geholt werden soll.
            string validToAsString = GetConfigStringProperty(usernameWithoutDomain + "/FallbackValidTo");

            bool isValidLong = Int64.TryParse(validToAsString, out long validToLong);
            if (!isValidLong)
            {
                Log.Info("No validTo found, will request initial fallback certificate.");
                return true;
            }

            DateTime validTo = DateTime.FromBinary(validToLong);
            if (DateTime.Now.AddDays(42) > validTo)
            {
                Log.Info("certificate will expire soon, will request new fallback certificate.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates RegistryService on first use. A missing value stays null instead of becoming a
        /// string.
        /// </summary>
        private string GetConfigStringProperty(string key)
        {
            if (registryService == null)
            {
                registryService = new RegistryService();
            }

            object result = registryService.Load(key);

            return result?.ToString();
        }

        private byte[] GetConfigBinaryProperty(string key)
        {
            if (registryService == null)
            {
                registryService = new RegistryService();
            }

            // A stored value that is not a byte array throws InvalidCastException; a missing value
            // returns null.
            return (byte[])registryService.Load(key);
        }
    }
}
