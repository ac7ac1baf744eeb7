/*
 * Exercises the running service's work against the paired phone fixture: pairing results, logins,
 * keystore signing with and without a session PIN, credential provider login results, key renewal
 * and locking. Each test drives the service from the phone side with RunAsync or SendAsync, or
 * from a pipe side by calling a service callback with a FakePipe. It then waits for the phone to
 * receive a message or for the service to log a line. Because the class belongs to the "Service"
 * collection, it shares the one started service and does not run in parallel with the other
 * classes in that collection.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using AMAP;
using AMAP.Messages;
using AmaServer;
using AmaUtils;
using IXNOLIO.AMA.DeviceService;
using IXNOLIO.AMA.DeviceService.AmaClient;
using IXNOLIO.AMA.DeviceService.IPC.Server;
using IXNOLIO.AMA.DeviceService.Smartcard;
using IXNOLIO.AMA.DeviceService.smartcarddriver;
using Tests.Service;
using Xunit;

namespace Tests.Phone
{
    /// <summary>
    /// The service's jobs with the phone stand-in paired over TCP, as OnStart joins the objects.
    /// </summary>
    [Collection("Service")]
    public class PhoneTests : IClassFixture<PairedPhone>
    {
        private readonly PairedPhone phone;
        private readonly BleService service;

        public PhoneTests(PairedPhone phone)
        {
            this.phone = phone;
            service = phone.Service;
        }

        /// <summary>
        /// This name is used both as the certificate to sign with and as the key for the
        /// certificate cache lookup.
        /// </summary>
        private string LoginCertificate => phone.Phone.Card.LoginCertificateName;

        /// <summary>
        /// Builds a credential provider message of one result byte followed by UTF-16 text, for
        /// example the failure byte followed by "cpPinWrong|PIN wrong".
        /// </summary>
        private Task LoginResultAsync(byte result, string text = "")
        {
            return service.CredentialProviderCallback(new FakePipe(new[] { result }.Concat(Encoding.Unicode.GetBytes(text)).ToArray()), "logonui");
        }

        [Fact]
        public async Task PairingCachesTheCertificateAndLoginsStopAtTheLicence()
        {
            Assert.Equal("1234567890abcd", service.AmaClient.PairedDevice.DeviceId);
            Assert.Equal(PairedPhone.Upn, service.AmaClient.Upn);
            // Pairing must have cached the login certificate under the certificate name, the
            // device ID and the UPN.
            Assert.NotNull(new AmaCertificateCache().GetCertificate(LoginCertificate, "1234567890abcd", PairedPhone.Upn));

            // Starts a local server on port 18481 and points the service at it through the
            // AmaServerUri registry value, which the finally block removes again.
            var server = new Server(18481);
            server.Start();
            var registry = new RegistryService();
            registry.Store("AmaServerUri", server.BaseUri);
            // The log count is taken again before each action, so that WaitForAsync only matches
            // lines logged by that action.
            int logged = LogCapture.Count;
            try
            {
                await phone.Phone.RunAsync("login");
                // Both the plain login and the password login stop at the licence check, and the
                // test can see this only in the log.
                Assert.True(await LogCapture.WaitForAsync("has no license, will not login", logged));

                logged = LogCapture.Count;
                await phone.Phone.RunAsync($"password {PairedPhone.Upn} secret");
                Assert.True(await LogCapture.WaitForAsync("has no license, will not login", logged));
                // That login used up the nonce: one without a nonce is refused.
                var refused = phone.WaitForAsync<ErrorMessage>(m => m.Code == "030001");
                // The request is sent as a raw message with an empty nonce, not through a phone
                // command.
                await phone.Phone.SendAsync(new LoginWithPasswordRequest { Nonce = string.Empty, User = PairedPhone.Upn, Password = "secret" });
                await refused;
            }
            finally
            {
                registry.Remove("AmaServerUri");
                server.Stop();
            }
            // Whatever happened during the logins, the login state must not be left as running.
            Assert.NotEqual(LoginState.LoginProcessRunning, LoginStateHolder.State);
        }

        [Fact]
        public async Task KeystoreSignIsAnsweredByThePhone()
        {
            // The request is "certificate|digest|algorithm", and the 32 'd' characters are signed
            // as their UTF-8 bytes, which is the length of a SHA-256 hash.
            string digest = new string('d', 32);
            var pipe = new FakePipe(Encoding.UTF8.GetBytes($"{LoginCertificate}|{digest}|SHA256"));

            await service.KeystoreCallback(pipe, "chrome");

            var certificate = new X509Certificate2(phone.Phone.Card.Get(LoginCertificate).Certificate);
            // The one reply written to the pipe must verify as a PKCS#1 SHA-256 signature under
            // the certificate's RSA public key.
            Assert.True(certificate.GetRSAPublicKey().VerifyHash(Encoding.UTF8.GetBytes(digest), pipe.Written.Single(),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public async Task KeystoreSignWithSessionPinAsksForThePinUntilThePhoneSigned()
        {
            // The session PIN request carries the process name and comes from a user other than
            // SYSTEM, so the PIN written back is one that needs verification.
            var pinPipe = new FakePipe(Encoding.ASCII.GetBytes("chrome"), "alice");
            await service.SessionPinCallback(pinPipe, "chrome");
            string pin = Encoding.ASCII.GetString(pinPipe.Written.Single());
            string digest = new string('d', 32);

            // The phone has no such certificate and answers with an error.
            var failed = phone.WaitForAsync<SignatureRequest>();
            // The fourth field carries the PIN; with an unknown certificate nothing is written to
            // the pipe, but the request still asks for the PIN.
            var failing = new FakePipe(Encoding.UTF8.GetBytes($"unknown|{digest}|SHA256|{pin}"));
            await service.KeystoreCallback(failing, "chrome");
            Assert.True((await failed).PinNeeded);
            Assert.Empty(failing.Written);

            var again = phone.WaitForAsync<SignatureRequest>();
            var signing = new FakePipe(Encoding.UTF8.GetBytes($"{LoginCertificate}|{digest}|SHA256|{pin}"));
            // With the real certificate the PIN is still asked for, and exactly one reply is
            // written.
            await service.KeystoreCallback(signing, "chrome");
            Assert.True((await again).PinNeeded);
            Assert.Single(signing.Written);
        }

        [Fact]
        public async Task LoginResultsReachThePhone()
        {
            // The subscription is made before the callback because the state message can arrive
            // before LoginResultAsync returns.
            var loggedIn = phone.WaitForAsync<StateMessage>(m => m.State == AmaState.LoggedIn);
            await LoginResultAsync(ProtocolHandler.AUTHENTICATION_FINISHED);
            await loggedIn;
            Assert.True(service.AmaClient.LoggedInWithAma);

            var error = phone.WaitForAsync<ErrorMessage>();
            // The text before the bar is the error code the phone must receive.
            await LoginResultAsync(ProtocolHandler.AUTHENTICATION_FINISHED_FAILURE, "cpPinWrong|PIN wrong");
            Assert.Equal("cpPinWrong", (await error).Code);
            Assert.Equal(LoginState.NotLoggedIn, LoginStateHolder.State);
            Assert.False(service.AmaClient.LoggedInWithAma);
        }

        [Fact]
        public async Task NoKeyRenewsTheKeyAndEncryptedRequestsGoOn()
        {
            // The phone's nokey command must lead the service to send a new key exchange request.
            var exchange = phone.WaitForAsync<KeyExchangeRequest>();
            await phone.Phone.RunAsync("nokey");
            await exchange;

            var request = new TaggedValueList();
            request.AddByte((byte)SmartcardDriverFieldtag.COMMAND, (byte)SmartcardDriverCommands.FIDO2);
            request.AddBytes(TLVs.FIDO2_PAYLOAD, new byte[] { 1, 2, 3 });
            var pipe = new FakePipe(request.ToByteArray());
            // Polls up to 50 times at 100 ms, about 5 seconds, for the exchange to complete, and
            // sends the request even if it has not.
            for (int i = 0; i < 50 && service.AmaClient.PairedDevice.KeyExchangeState != IXNOLIO.AMA.DeviceService.Device.KeyExchangeState.Complete; i++)
            {
                await Task.Delay(100);
            }
            await service.SmartcardDriverCallback(pipe, "chrome");

            var response = new TaggedValueList();
            response.ParseByteArray(pipe.Written.Single());
            // The phone's FIDO2 response must carry the same three bytes that were sent.
            Assert.Equal(new byte[] { 1, 2, 3 }, response.GetBytes((byte)SmartcardDriverFieldtag.FIDO2_RESPONSE));
        }

        [Fact]
        public async Task LockAndWalkingLockOnlyAnAmaLogin()
        {
            // With a BLE login but no AMA login, the lock command is refused with
            // serviceLockUnauthorized.
            LoginStateHolder.State = LoginState.BleLoginSuccessful;
            service.AmaClient.LoggedInWithAma = false;
            var refused = phone.WaitForAsync<ErrorMessage>();
            await phone.Phone.RunAsync("lock");
            Assert.Equal("serviceLockUnauthorized", (await refused).Code);

            var loggedIn = phone.WaitForAsync<StateMessage>(m => m.State == AmaState.LoggedIn);
            await LoginResultAsync(ProtocolHandler.AUTHENTICATION_FINISHED);
            await loggedIn;
            // After an AMA login, locking must reach the phone as a LoginError state and be logged
            // as locking the workstation.
            var loggedOut = phone.WaitForAsync<StateMessage>(m => m.State == AmaState.LoginError);
            int logged = LogCapture.Count;
            await phone.Phone.RunAsync("lock");
            await loggedOut;
            Assert.True(await LogCapture.WaitForAsync("Locking the workstation", logged));
            Assert.False(service.AmaClient.LoggedInWithAma);

            // The walk command locks as well, is reported as DEVICE_MOVED, and leaves the state
            // NotLoggedIn.
            LoginStateHolder.State = LoginState.LoggedIn;
            var moved = phone.WaitForAsync<StateMessage>(m => m.State == AmaState.DEVICE_MOVED);
            logged = LogCapture.Count;
            await phone.Phone.RunAsync("walk");
            await moved;
            Assert.True(await LogCapture.WaitForAsync("Locking the workstation", logged));
            Assert.Equal(LoginState.NotLoggedIn, LoginStateHolder.State);
        }
    }
}
