/*
 * Checks state the service keeps outside its pipe callbacks: the client state persisted and
 * restored within an age limit, and the session PIN cache under duplicate and parallel adds. It
 * also checks that RSSI watchers can be used concurrently and that pipe requests decrypt with the
 * key stored in the registry. The session PIN cache comes from GetInstance, so entries added here
 * stay visible to the other tests that read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using IXNOLIO.AMA.DeviceService;
using IXNOLIO.AMA.DeviceService.AmaClient;
using IXNOLIO.AMA.DeviceService.IPC.Server;
using IXNOLIO.AMA.DeviceService.Smartcard;
using AmaUtils;
using Microsoft.Win32;
using Xunit;

namespace Tests.Service
{
    [Collection("Service")]
    public class ServiceStateTests
    {
        private readonly BleService service;

        public ServiceStateTests(ServiceFixture fixture)
        {
            service = fixture.Service;
        }

        [Fact]
        public void ClientStateIsRestoredOnlyWithinItsTime()
        {
            var client = service.AmaClient;
            client.LoggedInWithAma = false;
            client.Upn = "alice@corp.example";
            LoginStateHolder.State = LoginState.Online;
            // Persist saves the UPN and the login state; both are then cleared, so Restore has to
            // bring them back.
            new AmaClientState().Persist(client);
            client.Upn = null;
            LoginStateHolder.State = LoginState.Undefined;

            // A limit of 60000 restores the state, but after a 50 ms wait a limit of 1 does not,
            // so the limit is an age the saved state must not exceed.
            new AmaClientState().Restore(client, 60000);

            Assert.Equal("alice@corp.example", client.Upn);
            Assert.Equal(LoginState.Online, LoginStateHolder.State);

            new AmaClientState().Persist(client);
            client.Upn = null;
            System.Threading.Thread.Sleep(50);
            new AmaClientState().Restore(client, 1);
            Assert.Null(client.Upn);
        }

        [Fact]
        public void SessionPinCacheKeepsTheFirstEntryOfAPin()
        {
            var cache = SessionPinCache.GetInstance();
            cache.AddPin(new SessionPinCacheItem { Pin = "pin-rules", ProcessName = "first", VerificationNeeded = true });
            // A second item with the same PIN does not replace the first.
            cache.AddPin(new SessionPinCacheItem { Pin = "pin-rules", ProcessName = "second", VerificationNeeded = false });

            Assert.Equal("first", cache.GetSessionPin("pin-rules").ProcessName);
            Assert.Null(cache.GetSessionPin("unknown"));
        }

        [Fact]
        public void SessionPinCacheKeepsPinsAddedFromManyThreads()
        {
            var cache = SessionPinCache.GetInstance();
            var pins = Enumerable.Range(0, 20000).Select(i => "parallel-" + i).ToList();

            // 20000 adds run from parallel threads, and every PIN must be found afterwards, so no
            // add may be lost to a race.
            Parallel.ForEach(pins, pin => cache.AddPin(new SessionPinCacheItem { Pin = pin }));

            Assert.All(pins, pin => Assert.True(cache.HasPin(pin)));
        }

        [Fact]
        public void RssiWatcherResetsWhileAnotherWatches()
        {
            // Passes if one watcher's Watch and another watcher's Reset run together for one
            // second without an exception.
            var watching = new RssiWatcher();
            var other = new RssiWatcher();
            DateTime end = DateTime.Now.AddSeconds(1);

            Task watch = Task.Run(() =>
            {
                while (DateTime.Now < end)
                {
                    watching.Watch(-60);
                }
            });
            while (DateTime.Now < end)
            {
                other.Reset();
            }

            watch.Wait();
        }

        [Fact]
        public void PipeCryptorDecryptsRequestMadeWithStoredKey()
        {
            var cryptor = new PipeCryptor();
            // CreatePipeKey stores the key as Base64 in the registry value that the test reads
            // back.
            cryptor.CreatePipeKey();
            string secret = (string)Registry.LocalMachine.OpenSubKey(@"Software\ElreVo VIRTUAL\IPC").GetValue("IPCSecret");
            byte[] request;
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(secret);
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes("cert|data");
                // The request is a leading 0xff byte, then the 16-byte IV, then AES ciphertext
                // with the default CBC mode and PKCS7 padding.
                request = new byte[] { 0xff }.Concat(aes.IV)
                    .Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }

            Assert.Equal("cert|data", Encoding.UTF8.GetString(cryptor.Decrypt(request)));
            // Twenty bytes hold the leading byte, the IV and only three ciphertext bytes, which is
            // less than one block, so decryption must throw.
            Assert.Throws<CryptographicException>(() => cryptor.Decrypt(request.Take(20).ToArray()));
        }
    }
}
