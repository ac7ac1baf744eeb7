/*
 * Tests tray program code that needs no WPF window: the pipe client that sends a command to the
 * service, CertificateInfo, the PKCS#12 checks of the import, and Bluetooth pairing with PIN
 * confirmation. Certificates are built with BouncyCastle from a fresh P-256 key pair and written
 * as password-protected PKCS#12 files in the temp directory. The pairing test registers a remote
 * device with BluetoothLEStack before the handler looks it up by its ID.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SystrayGUI.Ble;
using SystrayGUI.Certificates;
using SystrayGUI.IPC;
using SystrayGUI.Properties;
using Windows.Devices.Enumeration;
using WinRT;
using Xunit;

namespace Tests.Tray
{
    /// <summary>
    /// The tray program's parts that run without WPF: the service pipe client, the PKCS#12 file
    /// checks of the import and the FIDO2 pairing.
    /// </summary>
    public class TrayTests
    {
        [Fact]
        public async Task SendToBleServiceSendsTheCommandAndReturnsTheReplyOrNullWithoutService()
        {
            // With no pipe server listening, the client returns null.
            Assert.Null(PipeClient.SendToBleService("forceCertSync"));

            string received = null;
            // A single-instance server under the service's pipe name reads one message of up to
            // 256 bytes and answers with non-ASCII text, which checks UTF-8 in both directions.
            using (var server = new NamedPipeServerStream("ixnolioSystrayServicePipe", PipeDirection.InOut, 1))
            {
                var serving = Task.Run(() =>
                {
                    server.WaitForConnection();
                    var buffer = new byte[256];
                    received = Encoding.UTF8.GetString(buffer, 0, server.Read(buffer, 0, buffer.Length));
                    var reply = Encoding.UTF8.GetBytes("Verbindung fehlgeschlagen – prüfen");
                    server.Write(reply, 0, reply.Length);
                    server.Dispose();
                });

                Assert.Equal("Verbindung fehlgeschlagen – prüfen", PipeClient.SendToBleService("forceCertSync"));
                await serving;
            }

            Assert.Equal("forceCertSync", received);
        }

        [Fact]
        public void CertificateInfoTakesSubjectAndSerialFromTheCertificate()
        {
            // DotNetUtilities converts the BouncyCastle certificate into a .NET certificate.
            var info = new CertificateInfo(new X509Certificate2(DotNetUtilities.ToX509Certificate(Certificate(EcKeys()))), "container");

            Assert.Equal("CN=Tray Test", info.Subject);
            // The serial number 0x1234 comes back as the hex digits "1234".
            Assert.Equal("1234", info.SerialNumber);
            Assert.Equal("container", info.KeyContainerName);
        }

        [Fact]
        public void ImportRejectsMissingUnreadableAndKeylessFiles()
        {
            var keys = EcKeys();
            var withKey = WriteP12(store => store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(Certificate(keys)) }));
            var certificateOnly = WriteP12(store => store.SetCertificateEntry("cert", new X509CertificateEntry(Certificate(keys))));

            // Each failure is a plain Exception whose message is the matching resource text: for a
            // missing path, for a wrong password, and for a file that holds a certificate but no
            // key.
            Assert.Equal(DialogResource.ErrorFileNotFound, Assert.Throws<Exception>(() => ImportUtils.Import(withKey + ".missing", "secret")).Message);
            Assert.Equal(DialogResource.ErrorOpenP12, Assert.Throws<Exception>(() => ImportUtils.Import(withKey, "wrong")).Message);
            Assert.Equal(DialogResource.ErrorNoKey, Assert.Throws<Exception>(() => ImportUtils.Import(certificateOnly, "secret")).Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task PairingShowsThePinAndPairsOnlyWhenConfirmed(bool confirmed)
        {
            // With ConfirmPinMatch and the PIN 123456, the handler's callback receives the PIN,
            // and its return value decides whether pairing completes.
            var phone = new RemoteDevice(0x0A1B2C3D4E70, "Phone") { PairingKind = DevicePairingKinds.ConfirmPinMatch, Pin = "123456" };
            BluetoothLEStack.AddDevice(phone);
            string shownPin = null;
            var handler = new BluetoothHandler(pin => { shownPin = pin; return confirmed; });

            Assert.True(await handler.GetDeviceInfoAsync(phone.Id));
            Assert.Equal(confirmed, await handler.PairAsync());
            Assert.Equal("123456", shownPin);
            // The device is paired only when the callback confirmed the PIN.
            Assert.Equal(confirmed, phone.IsPaired);
        }

        private static AsymmetricCipherKeyPair EcKeys()
        {
            var generator = new ECKeyPairGenerator();
            // P-256 keys, to match the SHA256WITHECDSA signature of the certificate.
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        private static Org.BouncyCastle.X509.X509Certificate Certificate(AsymmetricCipherKeyPair keys)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(0x1234));
            // The certificate is self-signed, with the same issuer and subject name, and is valid
            // from one day ago to one day ahead.
            generator.SetIssuerDN(new X509Name("CN=Tray Test"));
            generator.SetSubjectDN(new X509Name("CN=Tray Test"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keys.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", keys.Private));
        }

        private static string WriteP12(Action<Pkcs12Store> fill)
        {
            var store = new Pkcs12StoreBuilder().Build();
            fill(store);
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".p12");
            using (var stream = File.Create(file))
            {
                // The file is saved with the password "secret", which the import test uses as the
                // correct password.
                store.Save(stream, "secret".ToCharArray(), new SecureRandom());
            }
            return file;
        }
    }
}
