/*
 * Calls each pipe callback of the shared running service directly with a FakePipe, expecting no
 * phone to be paired. Each test checks what the callback writes back, which state it changes or
 * which exception it throws. The credential provider callback reads one leading command byte
 * followed by optional UTF-16 text. The keystore, session PIN, smartcard driver and tray callbacks
 * take UTF-8, ASCII or tag-length-value requests. LoginStateHolder.State and the session PIN cache
 * are shared by every class in the "Service" collection.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AMAP.Messages;
using AmaUtils;
using AmaUtils.Exceptions;
using IXNOLIO.AMA.DeviceService;
using IXNOLIO.AMA.DeviceService.IPC.Server;
using IXNOLIO.AMA.DeviceService.Smartcard;
using IXNOLIO.AMA.DeviceService.smartcarddriver;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The pipe callbacks of the running service while no phone is paired.
    /// </summary>
    [Collection("Service")]
    public class CallbackTests
    {
        private readonly BleService service;

        public CallbackTests(ServiceFixture fixture)
        {
            service = fixture.Service;
        }

        /// <summary>
        /// Decodes the one reply a test expects; Single throws if the callback wrote nothing or
        /// wrote more than once.
        /// </summary>
        private static string Text(FakePipe pipe) => Encoding.UTF8.GetString(pipe.Written.Single());

        [Fact]
        public async Task CredentialProviderReportsLoginResultsAndResets()
        {
            // An empty request must be accepted without throwing, and nothing else is checked for
            // it.
            await service.CredentialProviderCallback(new FakePipe(new byte[0]), "logonui");

            await service.CredentialProviderCallback(new FakePipe(new byte[] { ProtocolHandler.AUTHENTICATION_FINISHED }), "logonui");
            Assert.Equal(LoginState.LoggedIn, LoginStateHolder.State);
            Assert.True(service.AmaClient.LoggedInWithAma);

            // The failure byte is followed by UTF-16 text in the form code|message.
            byte[] failure = new[] { ProtocolHandler.AUTHENTICATION_FINISHED_FAILURE }.Concat(Encoding.Unicode.GetBytes("cpPinWrong|PIN wrong")).ToArray();
            await service.CredentialProviderCallback(new FakePipe(failure), "logonui");
            Assert.Equal(LoginState.NotLoggedIn, LoginStateHolder.State);
            Assert.False(service.AmaClient.LoggedInWithAma);

            // CP_RESET puts the state back to NoBleLogin.
            await service.CredentialProviderCallback(new FakePipe(new[] { ProtocolHandler.CP_RESET }), "logonui");
            Assert.Equal(LoginState.NoBleLogin, LoginStateHolder.State);

            // The TCP transport cannot be made visible.
            await Assert.ThrowsAsync<NotSupportedException>(
                () => service.CredentialProviderCallback(new FakePipe(new[] { ProtocolHandler.CP_STATE_AUTHENTICATING }), "logonui"));
        }

        [Fact]
        public async Task KeystoreWritesNothingWithoutPairedDeviceOrRequest()
        {
            // One UTF-16 request and one empty request: without a paired device, neither gets a
            // reply.
            var certificateRequest = new FakePipe(Encoding.Unicode.GetBytes("cert"));
            await service.KeystoreCallback(certificateRequest, "chrome");
            var empty = new FakePipe(new byte[0]);
            await service.KeystoreCallback(empty, "chrome");

            Assert.Empty(certificateRequest.Written);
            Assert.Empty(empty.Written);
        }

        [Fact]
        public async Task SessionPinNeedsNoVerificationOnlyForTheCredentialProviderAsSystem()
        {
            // The first pipe names AMA-CP and runs as system. The second uses the lower-case name
            // and a different user, so its PIN must be verified.
            var credentialProvider = new FakePipe(Encoding.ASCII.GetBytes("AMA-CP"), "system");
            var other = new FakePipe(Encoding.ASCII.GetBytes("ama-cp"), "alice");

            await service.SessionPinCallback(credentialProvider, "logonui");
            await service.SessionPinCallback(other, "chrome");

            // Each callback writes the new PIN as ASCII, and that PIN is the cache key.
            SessionPinCacheItem trusted = SessionPinCache.GetInstance().GetSessionPin(Encoding.ASCII.GetString(credentialProvider.Written.Single()));
            SessionPinCacheItem untrusted = SessionPinCache.GetInstance().GetSessionPin(Encoding.ASCII.GetString(other.Written.Single()));
            Assert.Equal(8, trusted.Pin.Length);
            // Eight characters, each between '!' and '{' in ASCII order.
            Assert.All(trusted.Pin, c => Assert.InRange(c, '!', '{'));
            Assert.False(trusted.VerificationNeeded);
            Assert.True(untrusted.VerificationNeeded);
            Assert.Equal("chrome", untrusted.ProcessName);
        }

        [Fact]
        public async Task SmartcardDriverCommandReachesClientAndUnknownGetsNoReply()
        {
            // Builds a TLV request that always holds the certificate name and holds a command tag
            // only when a command is given.
            TaggedValueList Request(byte? command)
            {
                var request = new TaggedValueList();
                if (command.HasValue)
                {
                    request.AddByte((byte)SmartcardDriverFieldtag.COMMAND, command.Value);
                }
                request.AddUtf8String(TLVs.CERTIFICATE_NAME, "cert");
                return request;
            }

            // SIGN needs a paired device and throws NoPairedDeviceException without one.
            await Assert.ThrowsAsync<NoPairedDeviceException>(() => service.SmartcardDriverCallback(
                new FakePipe(Request((byte)SmartcardDriverCommands.SIGN).ToByteArray()), "chrome"));

            // An unknown command value and a missing command tag are both ignored, with no reply.
            var unknown = new FakePipe(Request(0x7f).ToByteArray());
            var missing = new FakePipe(Request(null).ToByteArray());
            await service.SmartcardDriverCallback(unknown, "chrome");
            await service.SmartcardDriverCallback(missing, "chrome");
            Assert.Empty(unknown.Written);
            Assert.Empty(missing.Written);
        }

        [Fact]
        public async Task SystrayCommandsAnswerWithoutPairedDevice()
        {
            // Each tray command gets its own pipe, and a registry value points the last command at
            // a test subkey under LocalMachine.
            var deviceId = new FakePipe(Encoding.UTF8.GetBytes("getDeviceId"));
            var sync = new FakePipe(Encoding.UTF8.GetBytes("forceCertSync"));
            var unknown = new FakePipe(Encoding.UTF8.GetBytes("hello"));
            var entrust = new FakePipe(Encoding.UTF8.GetBytes("entrust software"));
            var registry = new RegistryService();
            registry.Store("EntrustPki", @"SOFTWARE\EntrustTest");

            foreach (var pipe in new[] { deviceId, sync, unknown, entrust })
            {
                await service.SystrayServiceCallback(pipe, "SystrayApp");
            }
            registry.Remove("EntrustPki");

            // Without a paired device, the device ID comes back as the text "null", the
            // certificate sync is refused with a message, and an unknown command gets no reply.
            Assert.Equal("null", Text(deviceId));
            Assert.Equal("No paired device", Text(sync));
            Assert.Empty(unknown.Written);
            Assert.Equal("ok", Text(entrust));
            // The last command must write the key storage provider value into the subkey named by
            // the registry setting.
            Assert.Equal("Microsoft Software Key Storage Provider",
                Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EntrustTest").GetValue("KeyStorageProvider"));
        }
    }
}
