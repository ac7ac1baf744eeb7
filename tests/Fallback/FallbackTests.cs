/*
 * Tests the TPM-backed fallback: enrolment through a local Server, STP rotation and its registry
 * bookkeeping, the certification request built by Pkcs10Builder, refusal by the CA, keeping a key
 * blob out of the log, and conversion of system-time bytes. The end-to-end tests start a Server on
 * a free loopback port and give one MemoryRegistry to both TpmAccess and the TpmFallback instance.
 * They then inspect the local-machine certificate store, so each stops the server and removes its
 * certificates in finally. RenewsStpAndCertificateOnlyWhenDue injects RecordingServer and
 * RecordingKeyStorage instead and checks only which calls were made. Per-user registry values are
 * keyed by the UPN's local part followed by a slash and a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AmaServer;
using static AmaUtils.HexStringToByteExtension;
using Fallback.Enroll;
using Fallback.Exceptions;
using Fallback.GARTARO;
using Fallback.Logon;
using Fallback.Registry;
using Fallback.TPM;
using Fallback.Util;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Tpm2Lib;
using Xunit;
using TpmFallback = Fallback.Fallback;

namespace Tests.Fallback
{
    public class FallbackTests
    {
        private const string Upn = "carol@test.example";
        /// <summary>
        /// Has a different local part from Upn, so its registry keys and certificates are kept
        /// apart.
        /// </summary>
        private const string SecondUpn = "dave@test.example";
        /// <summary>
        /// A new authorisation value, used to test whether a given STP still unlocks the user's
        /// key.
        /// </summary>
        private static readonly byte[] Auth = { 1, 2, 3, 4 };

        [Fact]
        public async Task EnrolsAndLogsOnThenRotatesTheStp()
        {
            Server server = StartServer();
            // StpMaxValidity is in hours, as the rows of RenewsStpAndCertificateOnlyWhenDue show:
            // an STP set 25 hours ago is rotated and one set 23 hours ago is not.
            var registry = new MemoryRegistry { ["InitFallback"] = "1", ["AmaServerUri"] = server.BaseUri, ["StpMaxValidity"] = "24" };
            // TpmAccess takes its registry through a static setter, separate from the instance's,
            // so both receive the same object and read the same values.
            TpmAccess.SetRegistryService(registry);
            var logon = new RecordingLogon();
            var fallback = new TpmFallback();
            fallback.SetRegistryService(registry);
            fallback.SetLogonHelper(logon);
            var client = new AmaServerClient();
            var device = new GetStpParameters { Hostname = Environment.MachineName };
            try
            {
                await fallback.InitFallbackForUserAsync(Upn);
                string stp = await client.RequestOldStp(Upn, server.BaseUri, device);
                // RecordingLogon keeps the PIN handed to LogonUser, and this PIN must be the STP
                // that the server holds for the user.
                Assert.Equal(stp, logon.Pin);
                Assert.NotNull(registry.Load("carol/FallbackValidTo"));
                Assert.Contains(FallbackCertificates(), c => c.GetNameInfo(X509NameType.UpnName, false) == Upn);

                // Backdating the STP's creation time past the 24-hour limit makes the next run
                // rotate it.
                registry["carol/StpTime"] = SystemTimeBytes(DateTime.Now.AddHours(-25));
                await fallback.InitFallbackForUserAsync(Upn);
                string newStp = await client.RequestOldStp(Upn, server.BaseUri, device);
                Assert.NotEqual(stp, newStp);
                // A completed rotation removes StpTime.
                Assert.Null(registry.Load("carol/StpTime"));
                // The old STP no longer opens the key. TpmAccess throws and TpmKeyStorage returns
                // false, while the new STP succeeds.
                Assert.Throws<TpmException>(() => TpmAccess.ChangeKeyAuthentication(Upn, stp.ToByteArray(), Auth));
                Assert.False(new TpmKeyStorage().ChangeKeyAuth(Upn, stp.ToByteArray(), Auth));
                TpmAccess.ChangeKeyAuthentication(Upn, newStp.ToByteArray(), Auth);
            }
            finally
            {
                server.Stop();
                RemoveFallbackCertificates(Upn);
            }
        }

        [Fact]
        public async Task KeepsTheOldStpAndTheRenewFlagWhenTheServerRefusesTheNewStp()
        {
            Server server = StartServer();
            var registry = new MemoryRegistry { ["InitFallback"] = "1", ["AmaServerUri"] = server.BaseUri, ["StpMaxValidity"] = "24" };
            TpmAccess.SetRegistryService(registry);
            var fallback = new TpmFallback();
            fallback.SetRegistryService(registry);
            fallback.SetLogonHelper(new RecordingLogon());
            try
            {
                await fallback.InitFallbackForUserAsync(Upn);
                string stp = await new AmaServerClient().RequestOldStp(Upn, server.BaseUri, new GetStpParameters { Hostname = Environment.MachineName });
                // From here the rotation must not complete: StpTime has to stay, and the old STP
                // must still change the key's authorisation.
                server.StoresStps = false;

                registry["carol/StpTime"] = SystemTimeBytes(DateTime.Now.AddHours(-25));
                await fallback.InitFallbackForUserAsync(Upn);
                Assert.NotNull(registry.Load("carol/StpTime"));
                Assert.True(new TpmKeyStorage().ChangeKeyAuth(Upn, stp.ToByteArray(), Auth));

                // With StpTime gone no rotation is due, so this run is driven only by the renew
                // flag, and the flag must still be "1" afterwards.
                registry.Remove("carol/StpTime");
                registry["carol/FallbackRenew"] = "1";
                await fallback.InitFallbackForUserAsync(Upn);
                Assert.Equal("1", registry.Load("carol/FallbackRenew"));
            }
            finally
            {
                server.Stop();
                RemoveFallbackCertificates(Upn);
            }
        }

        [Fact]
        public void StoringAKeyBlobLeavesItOutOfTheLog()
        {
            // NLog configuration is process-wide, so the current one is saved here and restored in
            // finally.
            LoggingConfiguration configuration = LogManager.Configuration;
            // Only message text is captured, at every level, so the blob would be found in any log
            // line that contains it.
            var logged = new MemoryTarget { Layout = "${message}" };
            var trace = new LoggingConfiguration();
            trace.AddRuleForAllLevels(logged);
            LogManager.Configuration = trace;
            bool keyExisted;
            // Records whether the key existed before the test, so cleanup deletes the key tree
            // only when this test created it.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\IXNOLIO"))
            {
                keyExisted = key != null;
            }
            // The real RegistryService is used, which writes under the local-machine key checked
            // above.
            var registry = new RegistryService();
            try
            {
                // The value has the pipe-separated shape of a stored blob. It must round-trip
                // unchanged, and its first part must appear in no log message.
                registry.Store("carol/Blob", "0A0B|0C0D");
                Assert.Equal("0A0B|0C0D", registry.Load("carol/Blob"));
                Assert.DoesNotContain(logged.Logs, line => line.Contains("0A0B"));
            }
            finally
            {
                registry.Remove("carol/Blob");
                if (!keyExisted)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\IXNOLIO");
                }
                LogManager.Configuration = configuration;
            }
        }

        [Fact]
        public async Task EnrolsASecondUserInTheSameProcess()
        {
            Server server = StartServer();
            var registry = new MemoryRegistry { ["InitFallback"] = "1", ["AmaServerUri"] = server.BaseUri };
            TpmAccess.SetRegistryService(registry);
            var fallback = new TpmFallback();
            fallback.SetRegistryService(registry);
            fallback.SetLogonHelper(new RecordingLogon());
            try
            {
                // Both users are enrolled through one TpmFallback instance, and each must end up
                // with its own certificate.
                await fallback.InitFallbackForUserAsync(Upn);
                await fallback.InitFallbackForUserAsync(SecondUpn);
                Assert.NotEmpty(FallbackCertificates(Upn));
                Assert.NotEmpty(FallbackCertificates(SecondUpn));
            }
            finally
            {
                server.Stop();
                RemoveFallbackCertificates(Upn, SecondUpn);
            }
        }

        [Fact]
        public async Task CaRefusesAChallengeThatIsNotTheOtp()
        {
            Server server = StartServer();
            // No TpmFallback is created in this test, so TpmAccess is initialised directly before
            // the key storage is used.
            TpmAccess.Initialize();
            TpmAccess.SetRegistryService(new MemoryRegistry());
            try
            {
                OtpRequestParameters otp = await new AmaServerClient().RequestOtp(Upn, server.BaseUri);
                // Prefixing "not" makes the challenge password differ from the OTP, and a null
                // subject is passed.
                byte[] request = new Pkcs10Builder(new TpmKeyStorage()).BuildPkcs10(null, Upn, "not" + otp.Otp, Auth);
                var refused = Assert.Throws<AmaFallbackException>(() => new ScepClient().CreateAndSubmitCsrFromPkcs10(otp.CaUrl, request));
                // The CA's refusal reaches the caller with its SCEP failure info in the exception
                // message.
                Assert.Contains("failInfo BadRequest", refused.Message);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void RequestCarriesSubjectUpnAndOtpAndVerifies()
        {
            TpmAccess.Initialize();
            TpmAccess.SetRegistryService(new MemoryRegistry());
            var request = new Pkcs10CertificationRequest(
                new Pkcs10Builder(new TpmKeyStorage()).BuildPkcs10("CN=Carol, O=Corp", Upn, "12345678", Auth));

            // Verify checks the request's signature against the public key the request carries.
            Assert.True(request.Verify());
            CertificationRequestInfo info = request.GetCertificationRequestInfo();
            Assert.Equal("CN=Carol, O=Corp", new X500DistinguishedName(info.Subject.GetEncoded()).Name);
            // Maps each attribute type to its first value.
            var attributes = info.Attributes.ToArray().Select(AttributePkcs.GetInstance).ToDictionary(a => a.AttrType, a => a.AttrValues[0]);
            Assert.Equal("12345678", ((IAsn1String)attributes[PkcsObjectIdentifiers.Pkcs9AtChallengePassword]).GetString());
            var names = GeneralNames.GetInstance(X509Extensions.GetInstance(attributes[PkcsObjectIdentifiers.Pkcs9AtExtensionRequest])
                .GetExtension(X509Extensions.SubjectAlternativeName).GetParsedValue());
            var upnName = Asn1Sequence.GetInstance(names.GetNames().Single(n => n.TagNo == GeneralName.OtherName).Name);
            // The SAN must contain an other-name entry whose type is the UPN other-name object
            // identifier.
            Assert.Equal("1.3.6.1.4.1.311.20.2.3", upnName[0].ToString());
            // The value is wrapped in an explicit tag, so it is unwrapped before it is read as a
            // string.
            Assert.Equal(Upn, ((IAsn1String)Asn1TaggedObject.GetInstance(upnName[1]).GetObject()).GetString());
        }

        /// <summary>
        /// The rows work out as follows. With no STP time, flag or validity, the run enrols without
        /// rotating. An STP from 25 hours ago with 100 days of validity rotates and does not enrol.
        /// 23 hours with the renew flag enrols without rotating. 30 days of validity left enrols.
        /// InitFallback "0" does nothing, even with the renew flag set.
        /// </summary>
        [Theory]
        [InlineData("1", null, null, null, false, true)]
        [InlineData("1", 25, null, 100, true, false)]
        [InlineData("1", 23, "1", 100, false, true)]
        [InlineData("1", null, null, 30, false, true)]
        [InlineData("0", null, "1", null, false, false)]
        public async Task RenewsStpAndCertificateOnlyWhenDue(string initFallback, int? stpHoursAgo, string renew, int? validDays,
            bool rotates, bool enrols)
        {
            // The server URI points at port 1, but every server call goes to the injected
            // RecordingServer.
            var registry = new MemoryRegistry { ["InitFallback"] = initFallback, ["AmaServerUri"] = "http://127.0.0.1:1", ["StpMaxValidity"] = "24" };
            // Setting null still creates the entry, and Load returns null for it just as for a
            // missing key.
            registry["carol/FallbackRenew"] = renew;
            registry["carol/StpTime"] = stpHoursAgo == null ? null : SystemTimeBytes(DateTime.Now.AddHours(-stpHoursAgo.Value));
            // Validity end is stored as the string form of DateTime.ToBinary.
            registry["carol/FallbackValidTo"] = validDays == null ? null : DateTime.Now.AddDays(validDays.Value).ToBinary().ToString();
            var server = new RecordingServer();
            // RequestOtp throws, yet the enrolling rows still reach their assertions, so
            // InitFallbackForUserAsync handles that failure rather than throwing it on.
            var fallback = new TpmFallback(server, null, null);
            fallback.SetRegistryService(registry);
            // The key storage writes into the server's Calls list, so one list shows both rotation
            // and enrolment.
            fallback.SetKeyStorage(new RecordingKeyStorage(server.Calls));

            await fallback.InitFallbackForUserAsync(Upn);

            Assert.Equal(rotates, server.Calls.Contains("ChangeKeyAuth"));
            // Rotation also clears StpTime. With no STP time the left side is false, which matches
            // the rows that do not rotate.
            Assert.Equal(rotates, stpHoursAgo != null && registry.Load("carol/StpTime") == null);
            Assert.Equal(enrols, server.Calls.Contains("RequestOtp"));
        }

        [Fact]
        public void SystemTimeBytesConvertToDateTime()
        {
            byte[] thursday = { 0xE8, 0x07, 0x02, 0, 0x04, 0, 0x1D, 0, 0x0D, 0, 0x2D, 0, 0x1E, 0, 0xFA, 0 };
            Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 30, 250), thursday.ToDateTime());
            // Fifteen bytes is one short of eight two-byte fields, and this length is rejected.
            Assert.Throws<ArgumentException>(() => new byte[15].ToDateTime());
        }

        /// <summary>
        /// Port 0 makes the OS pick a free port. The probe is stopped so that Server can bind that
        /// port itself.
        /// </summary>
        private static Server StartServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new Server(port);
            server.Start();
            return server;
        }

        private static X509Certificate2[] FallbackCertificates(string upn = Upn)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // validOnly false also finds certificates that do not chain to a trusted root.
            var found = store.Certificates.Find(X509FindType.FindBySubjectName, upn, false).Cast<X509Certificate2>().ToArray();
            store.Close();
            return found;
        }

        private static void RemoveFallbackCertificates(params string[] upns)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Collects the matching certificates of every given UPN and removes them in one call.
            store.RemoveRange(new X509Certificate2Collection(upns.SelectMany(FallbackCertificates).ToArray()));
            store.Close();
        }

        private static byte[] SystemTimeBytes(DateTime time)
        {
            // Fields are in the order of the Windows SYSTEMTIME structure, including day of week.
            // Each is written as two bytes in the machine's byte order, 16 bytes in total.
            var fields = new[] { time.Year, time.Month, (int)time.DayOfWeek, time.Day, time.Hour, time.Minute, time.Second, time.Millisecond };
            return fields.SelectMany(f => BitConverter.GetBytes((ushort)f)).ToArray();
        }
    }

    /// <summary>
    /// A dictionary-backed registry. Indexer writes may store null, and Load returns null for a
    /// missing key.
    /// </summary>
    internal class MemoryRegistry : Dictionary<string, object>, IRegistryService
    {
        public void Store(string key, string value) { this[key] = value; }

        public object Load(string key) { return TryGetValue(key, out object value) ? value : null; }

        /// <summary>
        /// Implemented explicitly because the interface's Remove returns nothing while
        /// Dictionary.Remove returns a bool. The call forwards to the dictionary.
        /// </summary>
        void IRegistryService.Remove(string key) { Remove(key); }
    }

    internal class RecordingLogon : ILogonHelper
    {
        /// <summary>
        /// The PIN from the most recent LogonUser call.
        /// </summary>
        public string Pin;

        public OSCalls.WinStatusCodes LogonUser(string upn, string domain, string pin)
        {
            Pin = pin;
            return OSCalls.WinStatusCodes.STATUS_SUCCESS;
        }
    }

    /// <summary>
    /// Accepts every STP; an OTP request is recorded and fails, which ends the run.
    /// </summary>
    internal class RecordingServer : IGartaroServerClient
    {
        public readonly List<string> Calls = new List<string>();

        public Task<OtpRequestParameters> RequestOtp(string upn, string serverUri)
        {
            Calls.Add("RequestOtp");
            // Throws on the call itself rather than returning a faulted task.
            throw new WebException("offline");
        }

        public Task<bool> SendTpmStp(string upn, string serverUri, SaveStpParameters parameters) { return Task.FromResult(true); }

        /// <summary>
        /// Every caller gets the same fixed STP.
        /// </summary>
        public Task<string> RequestOldStp(string upn, string serverUri, GetStpParameters parameters) { return Task.FromResult("00000001"); }
    }

    internal class RecordingKeyStorage : IKeyStorage
    {
        private readonly List<string> calls;

        public RecordingKeyStorage(List<string> calls) { this.calls = calls; }

        public bool ChangeKeyAuth(string upn, byte[] oldAuth, byte[] newAuth)
        {
            calls.Add("ChangeKeyAuth");
            return true;
        }

        /// <summary>
        /// The remaining members throw, so any use of them shows up as an exception.
        /// </summary>
        public RSACryptoServiceProvider CreateNewKeyPair(string upn, byte[] keyProtectionOtp) { throw new NotSupportedException(); }

        public byte[] Sign(byte[] dataToSign, string algorithm, string upn, byte[] keyProtectionOtp) { throw new NotSupportedException(); }

        public X509Certificate2 GetCertificate(string upn) { throw new NotSupportedException(); }
    }
}
