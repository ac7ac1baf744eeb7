// Part of the stand-in for the smartphone (see Program.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AMAP;
using AMAP.Crypto;
using AMAP.Messages;
using AMAP.Receiver;
using AMAP.Security;

namespace Phone
{
    /// <summary>
    /// The phone's AMAP side: answers what the service asks and sends what the user starts. It
    /// sits between its AmapClient and the link, so that it can leave out the acknowledgement
    /// AmapClient would send for an encrypted request: the service takes the first message with
    /// the request's sequence id as the response.
    /// </summary>
    public class Phone : IAmapTransport
    {
        private readonly string upn;
        private readonly IAmapTransport link;
        private readonly AmapClient client;
        private readonly MessageReceiver observer = new MessageReceiver();
        private readonly HashSet<byte> encryptedRequests = new HashSet<byte>();
        private bool walking;

        public Phone(string upn, IAmapTransport link)
        {
            this.upn = upn;
            this.link = link;
            // A phone keeps one key for each PC it is paired with, told apart here by the link.
            KeyId = $"phone {upn} over {link.GetType().Name}";
            Card = new Card(upn);
            link.DataDelegate = OnData;
            observer.MessageReceived += (sender, args) =>
            {
                if (args.Message.Header.Type == AmaMessageType.EncryptedTaMessage)
                {
                    lock (encryptedRequests)
                    {
                        encryptedRequests.Add(args.Message.Header.SequenceId);
                    }
                }
            };
            client = new AmapClient(KeyId, new MessageReceiver(), this) { MessageReceivedDelegate = OnMessage };
        }

        public Card Card { get; }

        /// <summary>
        /// The id of the phone's key for the PC behind its link.
        /// </summary>
        public string KeyId { get; }

        /// <summary>
        /// Raised for every message the phone receives, after it was answered.
        /// </summary>
        public event Action<AmaMessage> Received;

        public AmapDelegates.RawDataDelegate DataDelegate { get; set; }

        public Task SendAsync(byte[] rawData)
        {
            // An acknowledgement is the 6-byte first packet of type Acknowledge.
            if (rawData.Length == Options.HEADER_FIRST_PACKET && rawData[3] == (byte)AmaMessageType.Acknowledge)
            {
                lock (encryptedRequests)
                {
                    if (encryptedRequests.Remove(rawData[0]))
                    {
                        return Task.CompletedTask;
                    }
                }
            }

            return link.SendAsync(rawData);
        }

        /// <summary>
        /// Runs one typed command; false for quit.
        /// </summary>
        public async Task<bool> RunAsync(string line)
        {
            string[] words = line.Trim().Split(' ');
            switch (words[0])
            {
                case "login":
                    await SendAsync(new LoginWithCertificateRequest { Upn = upn, SerialNo = Card.LoginCertificateName });
                    break;
                case "password" when words.Length == 3:
                    var nonceRequest = new NonceRequest();
                    Print("sends", nonceRequest);
                    var nonce = (NonceResponse)await client.SendWaitingForResponseAsync(nonceRequest, new CancellationTokenSource(5000).Token);
                    Print("received", nonce);
                    await SendAsync(new LoginWithPasswordRequest { Nonce = nonce.Nonce, User = words[1], Password = words[2] });
                    break;
                case "lock":
                    await SendAsync(new LockRequest());
                    break;
                case "walk":
                    walking = true;
                    await SendAsync(new StateMessage { State = AmaState.Walking });
                    break;
                case "state":
                    await SendAsync(new StateRequest());
                    break;
                case "nokey":
                    await SendAsync(new StateMessage { State = AmaState.NoKey });
                    break;
                case "disconnect":
                    await SendAsync(new StateMessage { State = AmaState.Disconnect });
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown command: " + line);
                    break;
            }

            return true;
        }

        private void OnData(byte[] data)
        {
            try
            {
                observer.ProcessBytes(data);
            }
            catch (Exception)
            {
                // The AmapClient below reports broken packets itself.
            }

            DataDelegate?.Invoke(data);
        }

        private async void OnMessage(AmaMessage message)
        {
            Print("received", message);
            try
            {
                AmaMessage answer = Answer(message);
                if (answer != null)
                {
                    await SendAsync(answer);
                }
            }
            catch (Exception e)
            {
                await SendAsync(new ErrorMessage { SequenceIdToReferTo = message.SequenceId, Code = "phoneError", Message = e.Message });
            }

            Received?.Invoke(message);
        }

        /// <summary>
        /// The reply to a request of the service under the request's sequence id, or null.
        /// </summary>
        private AmaMessage Answer(AmaMessage message)
        {
            byte id = message.SequenceId;
            switch (message)
            {
                case KeyExchangeRequest request:
                    IKeyStore keys = KeyStore.GetKeyStore(KeyId);
                    string publicKey = keys.GetDHPublicUncompressedAsBase64();
                    keys.CalculateAndStoreSharedSecret(request.PubKey);
                    Console.WriteLine("Security code: " + request.PubKey.Substring(request.PubKey.Length - 8));
                    return new KeyExchangeResponse { SequenceId = id, PubKey = publicKey };
                case UpnRequest _:
                    return new UpnResponse { SequenceId = id, Upn = upn };
                case CertificateRequest request:
                    return new CertificateResponse { SequenceId = id, Certificate = Card.Get(request.SerialNo).Certificate };
                case CertificateRequestWithTaggedValues request:
                    Card.Entry entry = Card.Get(request.CertName);
                    return new CertificateResponseWithTaggedValues { SequenceId = id, Certificate = entry.Certificate, IsAmaCert = entry.IsAmaCert, KeySpec = entry.KeySpec };
                case CertificateListRequest _:
                    return new CertificateListResponse { SequenceId = id, CacheVersion = Card.CacheVersion, CertificateNames = Card.CertificateNames };
                case SignatureRequest request:
                    return new SignatureResponse { SequenceId = id, Signature = Card.Sign(request.SerialNo, request.Data, request.HashAlgorithm, null) };
                case SignatureRequestWithTaggedValues request:
                    return new SignatureResponseWithTaggedValues
                        { SequenceId = id, Nonce = request.Nonce, Signature = Card.Sign(request.CertName, request.Data, request.HashAlgorithm, request.PssSaltLen) };
                case DecryptionRequest request:
                    return new DecryptionResponse
                        { SequenceId = id, Nonce = request.Nonce, Plaintext = Card.Decrypt(request.CertName, request.Ciphertext, request.RsaPaddingAlgo, request.OaepLabel) };
                case KeyImportKeyExchangeRequest _:
                    return new KeyImportKeyExchangeResponse { SequenceId = id, PublicEcdhKey = Convert.FromBase64String(EcdhKeyAgreement.PublicKeyAsBase64(EcdhKeyAgreement.GenerateKeyPair())) };
                case KeyImportRequest request:
                    // The wrapped key is kept as it came; the stand-in signs only with keys it made.
                    Card.Put(request.CertName, new Card.Entry { WrappedKey = request.WrappedKey, KeySpec = request.KeySpec });
                    return new KeyImportResponse { SequenceId = id, CertName = request.CertName };
                case CertImportRequest request:
                    Card.Entry imported = Card.CertificateNames.Contains(request.CertName) ? Card.Get(request.CertName) : new Card.Entry();
                    imported.Certificate = request.Certificate;
                    Card.Put(request.CertName, imported);
                    return new CertImportResponse { SequenceId = id, CertName = request.CertName };
                case DeleteCertificateRequest request:
                    Card.Delete(request.CertName);
                    return new DeleteCertificateResponse { SequenceId = id, CertName = request.CertName };
                case Fido2Request request:
                    return new Fido2Response
                        { SequenceId = id, Nonce = request.Nonce, Fido2Payload = request.Fido2Payload, HashDigest = SHA256.Create().ComputeHash(request.Fido2Payload) };
                case MovedRequest _:
                    return new StateMessage { SequenceIdToReferTo = id, State = walking ? AmaState.Walking : AmaState.Stationary };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sends a message of the phone's own, as the typed commands do.
        /// </summary>
        public async Task SendAsync(AmaMessage message)
        {
            Print("sends", message);
            await client.SendAsync(message, CancellationToken.None);
        }

        private static void Print(string direction, AmaMessage message)
        {
            string details = message is StateMessage state ? " " + state.State
                : message is ErrorMessage error ? $" {error.Code}: {error.Message}"
                : string.Empty;
            Console.WriteLine($"phone {direction} {message.GetType().Name} #{message.SequenceId}{details}");
        }
    }
}
