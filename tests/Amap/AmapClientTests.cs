/*
 * Tests AmapClient end to end over a linked pair of in-memory transports, one client playing the
 * pc and one the phone. The constructor builds both clients, makes the phone answer each
 * CertificateRequest with a fixed certificate, and exchanges keys for the two ids; Dispose removes
 * the keys for all three ids afterwards. Tests use the pc's or phone's Drop hook to watch, lose or
 * fail chosen chunks. This checks that the payload is encrypted, that lost packets are recovered
 * by a retry request or a time-out, how responses are matched to requests, and what removing a key
 * does.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AMAP;
using AMAP.Messages;
using AMAP.Receiver;
using AMAP.Security;
using Xunit;

namespace Tests.Amap
{
    /// <summary>
    /// Two AmapClients joined by an in-memory link: the "pc" side asks, the "phone" side answers
    /// every CertificateRequest with a certificate of CertificateLength bytes.
    /// </summary>
    public class AmapClientTests : IDisposable
    {
        /// <summary>
        /// The phone fills the certificate with bytes 0, 1, 2, … that wrap at 256, so the last of
        /// the 300 bytes is 43; a value this long is split into many packets, which the retry and
        /// time-out tests need.
        /// </summary>
        private const int CertificateLength = 300;

        private readonly MemoryTransport pcTransport;
        private readonly MemoryTransport phoneTransport;
        private readonly AmapClient pc;
        private readonly AmapClient phone;
        /// <summary>
        /// Each id gets a fresh Guid suffix, so the key-store entries of one test instance never
        /// meet another's; xUnit builds a new instance for every test, and Dispose removes these
        /// entries again.
        /// </summary>
        private readonly string pcId = "pc-" + Guid.NewGuid();
        private readonly string phoneId = "phone-" + Guid.NewGuid();
        private readonly string otherId = "other-" + Guid.NewGuid();

        public AmapClientTests()
        {
            // The same key as ServiceFixture's: the value is static and test classes run in parallel.
            KeyStore.IxnolioRegistrySubKey = @"SOFTWARE\AirID VIRTUAL";
            (pcTransport, phoneTransport) = MemoryTransport.CreatePair();
            pc = new AmapClient(pcId, new MessageReceiver(), pcTransport);
            phone = new AmapClient(phoneId, new MessageReceiver(), phoneTransport);
            phone.MessageReceivedDelegate = async message =>
            {
                if (message is CertificateRequest request)
                {
                    var certificate = Enumerable.Range(0, CertificateLength).Select(i => (byte)i).ToArray();
                    await phone.SendAsync(new CertificateResponse { SequenceId = request.SequenceId, Certificate = certificate },
                        CancellationToken.None);
                }
            };
            // Every test therefore starts with a shared secret already stored for both ids.
            ExchangeKeys();
        }

        public void Dispose()
        {
            // otherId only gets a key in one test; for the other ids RemoveKey simply returns
            // false, as RemovedKeyRequiresNewExchange shows.
            foreach (string id in new[] { pcId, phoneId, otherId })
            {
                KeyStore.GetKeyStore(id).RemoveKey();
            }
        }

        private void ExchangeKeys()
        {
            IKeyStore pcKeys = KeyStore.GetKeyStore(pcId);
            IKeyStore phoneKeys = KeyStore.GetKeyStore(phoneId);
            string pcPublic = pcKeys.GetDHPublicUncompressedAsBase64();
            string phonePublic = phoneKeys.GetDHPublicUncompressedAsBase64();

            // Each side combines its own key with the other's public key; the two calls must
            // return equal values, or the clients could not read each other's messages.
            Assert.Equal(pcKeys.CalculateAndStoreSharedSecret(phonePublic), phoneKeys.CalculateAndStoreSharedSecret(pcPublic));
        }

        private async Task<CertificateResponse> RequestCertificateAsync()
        {
            // The token cancels after ten seconds, so a lost response fails the test rather than
            // hanging it.
            var response = await pc.SendWaitingForResponseAsync(new CertificateRequest { SerialNo = "serial" },
                new CancellationTokenSource(10000).Token);
            return Assert.IsType<CertificateResponse>(response);
        }

        [Fact]
        public async Task EncryptedRequestGetsItsManyPacketResponse()
        {
            var response = await RequestCertificateAsync();

            Assert.Equal(Enumerable.Range(0, CertificateLength).Select(i => (byte)i), response.Certificate);
            // After a successful exchange and traffic, the pc's key needs no renewal.
            Assert.False(KeyStore.GetKeyStore(pcId).KeyRenewalRequired());
        }

        [Fact]
        public async Task PayloadDoesNotTravelInClearAndForeignKeyFailsToDecrypt()
        {
            byte[] seen = null;
            // Only the first chunk the pc sends is kept, and nothing is lost; the check below
            // fails if the request's text can be read in it.
            pcTransport.Drop = (n, data) => { seen = seen ?? data; return false; };
            await RequestCertificateAsync();
            Assert.DoesNotContain("serial", System.Text.Encoding.UTF8.GetString(seen));

            IKeyStore other = KeyStore.GetKeyStore(otherId);
            // The other store derives its secret from the pc's public key, not from the pc–phone
            // pair, so it cannot decrypt what the phone's key encrypted.
            other.CalculateAndStoreSharedSecret(KeyStore.GetKeyStore(pcId).GetDHPublicUncompressedAsBase64());
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(
                () => other.Decrypt(KeyStore.GetKeyStore(phoneId).Encrypt(new byte[] { 1, 2, 3 })));
        }

        [Fact]
        public async Task LostPacketIsResentAfterRetryRequest()
        {
            // In the Drop predicate, the assignment (dropped = true) evaluates to true, so exactly
            // one chunk is lost, and only if it is the first chunk numbered 3.
            bool dropped = false;
            // Chunk 3 of the phone's first answer is lost once; the pc asks again from it.
            phoneTransport.Drop = (n, data) => !dropped && data[1] == 3 && (dropped = true);

            var response = await RequestCertificateAsync();

            Assert.True(dropped);
            Assert.Equal(CertificateLength, response.Certificate.Length);
        }

        [Fact]
        public async Task StalledMessageIsCompletedAfterPacketTimeout()
        {
            bool dropped = false;
            int lastPacket = -1;
            // The last packet is lost once: nothing follows it, so only the time-out asks again.
            phoneTransport.Drop = (n, data) =>
            {
                // In the response's first chunk (number 0), the 16-bit little-endian value in
                // bytes 4 and 5 gives the number of the last chunk by ceiling division of (value −
                // 14) by 17; for a value of 48: (48 − 14 + 16) / 17 = 50 / 17 = 2.
                if (data[1] == 0 && data[3] == (byte)AmaMessageType.CertificateResponse)
                {
                    lastPacket = ((data[4] | data[5] << 8) - 14 + 16) / 17;
                }

                // lastPacket starts at -1, which no chunk byte can equal, so nothing is lost
                // before the response's first chunk has been seen.
                return !dropped && data[1] == lastPacket && (dropped = true);
            };

            var response = await RequestCertificateAsync();

            Assert.True(dropped);
            Assert.Equal(CertificateLength, response.Certificate.Length);
        }

        [Fact]
        public async Task KeyExchangeResponseReachesItsRequest()
        {
            phone.MessageReceivedDelegate = async message =>
            {
                if (message is KeyExchangeRequest request)
                {
                    await phone.SendAsync(new KeyExchangeResponse { SequenceId = request.SequenceId, PubKey = "phone" },
                        CancellationToken.None);
                }
            };

            var response = await pc.SendWaitingForResponseAsync(new KeyExchangeRequest { PubKey = "pc" },
                new CancellationTokenSource(10000).Token);

            Assert.Equal("phone", Assert.IsType<KeyExchangeResponse>(response).PubKey);
        }

        [Fact]
        public async Task MessageAfterFailedSendReachesTheDelegate()
        {
            var request = new CertificateRequest { SerialNo = "serial" };
            // Drop throws inside SendAsync, so the send fails before anything reaches the phone;
            // the next line lets traffic through again.
            pcTransport.Drop = (n, data) => throw new System.IO.IOException("link down");
            await Assert.ThrowsAsync<System.IO.IOException>(() => pc.SendWaitingForResponseAsync(request, CancellationToken.None));
            pcTransport.Drop = (n, data) => false;
            var received = new TaskCompletionSource<AmaMessage>();
            // The response with the failed request's sequence id must not be held for that
            // request; it has to reach MessageReceivedDelegate within ten seconds.
            pc.MessageReceivedDelegate = message => received.TrySetResult(message);

            // The phone's next message happens to carry the failed request's sequence id.
            await phone.SendAsync(new CertificateResponse { SequenceId = request.SequenceId, Certificate = new byte[] { 1 } },
                CancellationToken.None);

            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
        }

        [Fact]
        public async Task RemovedKeyRequiresNewExchange()
        {
            IKeyStore keys = KeyStore.GetKeyStore(pcId);
            Assert.False(keys.IsInitialKeyExchange());

            // The first RemoveKey returns true because the constructor stored a key; afterwards
            // the store behaves as if no exchange had happened, and a second RemoveKey returns
            // false.
            Assert.True(keys.RemoveKey());

            Assert.True(keys.IsInitialKeyExchange());
            Assert.True(keys.KeyRenewalRequired());
            Assert.False(keys.RemoveKey());
        }
    }
}
