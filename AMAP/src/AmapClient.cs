/*
 * Sits between a byte transport and the AMAP message layer. Outgoing messages are turned into raw
 * form, encrypted when their type calls for it, split into packets by the message sender (which
 * caches them for retries) and written packet by packet. Incoming bytes go through the injected
 * receiver, which raises events for complete messages and timed-out packets. Complete messages are
 * decrypted, parsed and acknowledged, then either handled as protocol control (acknowledge,
 * retry), handed to a caller waiting on that sequence id, or passed to MessageReceivedDelegate.
 * The waiter map is shared between send and receive paths and is locked on every access.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AMAP.Messages;
using AMAP.Receiver;
using AMAP.Security;
using AMAP.Sender;
using AMAP.Transport;
using NLog;

namespace AMAP
{
    public class AmapClient : IAmapClient
    {
        /// <summary>
        /// Separate logger so hex dumps of payloads and packets can be switched on apart from the
        /// normal log.
        /// </summary>
        private static readonly Logger RawDataLog = LogManager.GetLogger("RawData");
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly string deviceId;
        private readonly IAmapTransport transport;
        private readonly MessageReceiver messageReceiver;

        /// <summary>
        /// Callers waiting in SendWaitingForResponseAsync, keyed by message sequence id; at most
        /// one waiter per id.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<byte, TaskCompletionSource<AmaMessage>>
            messageCompletionSources =
                new System.Collections.Generic.Dictionary<byte, TaskCompletionSource<AmaMessage>>();

        /// <summary>
        /// Wiring the transport's data delegate and the receiver's events here means incoming bytes
        /// reach this instance as soon as it is constructed.
        /// </summary>
        public AmapClient(string idOfDevice, MessageReceiver receiverToUse, IAmapTransport transportToUse)
        {
            deviceId = idOfDevice;

            transport = transportToUse;
            transport.DataDelegate = ProcessRawData;

            messageReceiver = receiverToUse;
            messageReceiver.MessageReceived += OnMessageReceived;
            messageReceiver.PacketTimedOut += OnPacketTimedOut;

            // Each client gets its own sender and packet cache rather than the shared
            // MessageSender.GetInstance.
            MessageSender = new AMAP.Sender.MessageSender();
        }

        public AmapDelegates.ReceiveDelegate MessageReceivedDelegate { get; set; }

        /// <summary>
        /// The internal setter lets code in the assembly replace the sender used for packetising
        /// and retries.
        /// </summary>
        internal IMessageSender MessageSender { get; set; }

        public async Task SendAsync(AmaMessage message, CancellationToken cancellationToken)
        {
            // A null message is logged and ignored without throwing.
            if (message == null)
            {
                Log.Debug("Cannot send 'null'-message");
                return;
            }

            var rawMessage = message.ToRawMessage();
            // Encryption happens on the raw payload before splitting, so packets carry cipher
            // text.
            EncryptPayloadIfNeeded(rawMessage);
            RawDataLog.Trace("Outgoing message payload: " +
                             BitConverter.ToString(rawMessage.Payload).Replace("-", string.Empty));
            // GetPackets also stores the packets under the sequence id so a later RetryRequest can
            // resend them.
            var packets = MessageSender.GetPackets(rawMessage);

            await SendPackets(packets, cancellationToken);
        }

        public virtual async Task<AmaMessage> SendWaitingForResponseAsync(
            AmaMessage message,
            CancellationToken cancellationToken)
        {
            if (message == null)
            {
                Log.Debug("Cannot send 'null'-message");
                return null;
            }

            // An already-cancelled token throws here, before any waiter is registered.
            if (cancellationToken.IsCancellationRequested)
            {
                Log.Debug("Sending was cancelled before it got started.");
                cancellationToken.ThrowIfCancellationRequested();
            }

            Log.Trace($"Sending message with sequenceId {message.SequenceId} expecting response...");

            // prepare waiting for response
            TaskCompletionSource<AmaMessage> tcs = new TaskCompletionSource<AmaMessage>();
            // The waiter is registered before sending so a response that arrives while the packets
            // are still going out can already find it.
            RememberMessageWaitingForResponse(message, tcs);

            // actually send; a failed or cancelled send drops the waiter again
            try
            {
                await SendAsync(message, cancellationToken);
            }
            catch
            {
                ForgetMessageWaitingForResponse(message);
                throw;
            }

            // If the token is already cancelled, Register runs the callback at once, so the task
            // is cancelled and the waiter removed right away. Disposing the registration once the
            // response has arrived stops a later cancellation from touching a finished request.
            using (cancellationToken.Register(() =>
            {
                tcs.TrySetCanceled();
                Log.Debug($"Sending message {message.SequenceId} was cancelled before it got an answer.");
                ForgetMessageWaitingForResponse(message);
            }))
            {
                // Completes with the response whose header sequence id matches, or throws when the
                // source is cancelled.
                return await tcs.Task;
            }
        }

        private void RememberMessageWaitingForResponse(AmaMessage message,
            TaskCompletionSource<AmaMessage> tcs)
        {
            lock (messageCompletionSources)
            {
                // A second request with the same sequence id replaces the earlier waiter, which is
                // dropped from the map without being completed.
                if (messageCompletionSources.ContainsKey(message.SequenceId))
                {
                    Log.Trace(
                        $"Found old message with the same ID {message.SequenceId} waiting for an response => remove it.");
                    messageCompletionSources.Remove(message.SequenceId);
                }
                messageCompletionSources.Add(message.SequenceId, tcs);
            }
        }

        private void ForgetMessageWaitingForResponse(AmaMessage message)
        {
            lock (messageCompletionSources)
            {
                messageCompletionSources.Remove(message.SequenceId);
            }
        }


        /// <summary>
        /// Called by the transport for every chunk of received bytes; async void, so exceptions not
        /// caught here do not reach the transport.
        /// </summary>
        private async void ProcessRawData(byte[] data)
        {
            try
            {
                messageReceiver.ProcessBytes(data);
            }
            catch (ArgumentException e)
            {
                // Bad input is logged and these bytes are dropped.
                Log.Warn($"{this} wrong argument for ProcessBytes: {e.Message} won't process further!");
            }
            catch (PacketMissingException e)
            {
                // A gap in a multi-packet message is answered by asking the peer to resend from
                // the missing packet number.
                var retryRequest = new RetryRequest
                {
                    SequenceIdForRetry = e.SequenceId,
                    RetryStartingFromPacketNo = e.PacketNo
                };

                var cts = new CancellationTokenSource();
                await SendAsync(retryRequest, cts.Token);
            }
        }

        private async void OnPacketTimedOut(object sender, PacketTimedOutEventArgs args)
        {
            // ExpectedPacket is the packet after the last one received, so the peer resends from
            // there.
            var retryRequest = new RetryRequest
            {
                SequenceIdForRetry = args.SequenceId,
                RetryStartingFromPacketNo = args.ExpectedPacket
            };

            var cts = new CancellationTokenSource();
            await SendAsync(retryRequest, cts.Token);
        }

        private async Task SendPackets(System.Collections.Generic.IList<Packet> packets, CancellationToken cancellationToken)
        {
            foreach (var packet in packets)
            {
                // Checked before each packet, so a cancellation stops the remaining packets but
                // cannot recall ones already written.
                cancellationToken.ThrowIfCancellationRequested();
                RawDataLog.Trace("Outgoing packet: " + BitConverter.ToString(packet.ToByte()).Replace("-", string.Empty));
                await transport.SendAsync(packet.ToByte());
            }
        }

        /// <summary>
        /// Order matters: decrypt, parse, acknowledge, then dispatch. A message that fails to
        /// decrypt or parse is never acknowledged.
        /// </summary>
        private async void OnMessageReceived(object sender, RawMessageEventArgs args)
        {
            RawMessage rawMessage = args.Message;

            RawDataLog.Trace("Incoming Message Payload: " + BitConverter.ToString(rawMessage.Payload)
                .Replace("-", string.Empty));
            try
            {
                DecryptPayload(rawMessage);
            }
            catch (Exception e)
            {
                Log.Warn(e, $"{this}: Could not decrypt payload!");
                // A decryption failure discards this device's stored key and ends the session with
                // an error followed by a disconnect state.
                KeyStore.GetKeyStore(deviceId).RemoveKey();
                await SendErrorAndDisconnect("serviceDecryptionFailed", "decryption failure");
                return;
            }

            AmaMessage message;
            try
            {
                message = AmaMessageFactory.FromRawMessage(rawMessage);
            }
            catch (Exception e)
            {
                Log.Warn(e, $"{this}: Could not convert raw message data to a regular AMAP message! Reason: " +
                            $"'{e.Message}'");
                return;
            }

            // The acknowledge goes out before the message is dispatched to a waiter or the
            // delegate.
            await SendAcknowledgeIfNeeded(message);

            Log.Trace($"OnMessageReceived for message with type {message.GetType()}");

            if (message is AcknowledgeMessage)
            {
                Log.Trace($"Acknowledge received, remove message with sequenceId '{message.SequenceId}' from queue.");
                // Once the peer has acknowledged, the cached packets for that sequence id are no
                // longer needed for retries.
                MessageSender.RemoveMessageFromCache(message.SequenceId);
            }

            if (message is RetryRequest retryRequest)
            {
                Log.Trace($"Will handle retry for message with sequenceId '{retryRequest.SequenceId}'" +
                          $" starting from packet {retryRequest.RetryStartingFromPacketNo}");
                // Packets come from this client's cache; if nothing is cached for the id the list
                // is empty and nothing is sent.
                var packetsToResend = MessageSender.GetPacketsForRetry(retryRequest.SequenceId,
                    retryRequest.RetryStartingFromPacketNo);
                CancellationTokenSource cts = new CancellationTokenSource();
                await SendPackets(packetsToResend, cts.Token);
            }
            else
            {
                // Acknowledges also reach this branch, so an acknowledge can complete a waiter
                // that has the same sequence id.
                TaskCompletionSource<AmaMessage> tcs;
                lock (messageCompletionSources)
                {
                    // Lookup and removal happen together under the lock, so a response completes a
                    // given waiter at most once.
                    tcs = messageCompletionSources.GetAndRemove(rawMessage.Header.SequenceId);
                }
                if (tcs != null)
                {
                    Log.Trace(
                        $"Got response to asynchroneous request with sequenceId '{message.SequenceId}', will set it to completed.");
                    tcs.TrySetResult(message);
                }
                else
                {
                    Log.Trace($"Invoking MessageReceivedDelegate for handling message of type {message.GetType()}");
                    // With no delegate set and no waiter, the message is discarded.
                    MessageReceivedDelegate?.Invoke(message);
                }
            }
        }

        private async Task SendAcknowledgeIfNeeded(AmaMessage message)
        {
            if (RawMessage.NeedsAcknowledgement(message.Type))
            {
                var sequenceId = message.SequenceId;
                Log.Trace($"{this} Sending acknowledge for sequence {sequenceId}");
                // The acknowledge reuses the received message's sequence id so the peer can clear
                // its own packet cache.
                var acknowledgeMessage = new AcknowledgeMessage
                {
                    SequenceId = sequenceId
                };

                CancellationTokenSource cts = new CancellationTokenSource();
                await SendAsync(acknowledgeMessage, cts.Token);
            }
        }


        private async Task SendErrorAndDisconnect(string code, string message)
        {
            var errorMessage = new ErrorMessage
            {
                Code = code,
                Message = message
            };

            var cts = new CancellationTokenSource();
            await SendAsync(errorMessage, cts.Token);

            // Sent after the error message has been written, so the peer gets the reason before
            // the disconnect.
            var disconnectMessage = new StateMessage
            {
                State = AmaState.Disconnect
            };

            cts = new CancellationTokenSource();
            await SendAsync(disconnectMessage, cts.Token);
        }

        private void EncryptPayloadIfNeeded(RawMessage rawMessage)
        {
            var type = rawMessage.Header.Type;
            if (RawMessage.IsEncryptable(type))
            {
                // Keys are looked up per device id; the payload is replaced in place on the raw
                // message.
                var keyStoreToUse = KeyStore.GetKeyStore(deviceId);
                byte[] clearText = rawMessage.Payload;
                rawMessage.Payload = keyStoreToUse.Encrypt(clearText);
            }
        }

        private void DecryptPayload(RawMessage rawMessage)
        {
            var type = rawMessage.Header.Type;
            // Mirrors EncryptPayloadIfNeeded: only encryptable types are decrypted, others pass
            // through unchanged.
            if (RawMessage.IsEncryptable(type))
            {
                var keyStoreToUse = KeyStore.GetKeyStore(deviceId);
                byte[] ciperText = rawMessage.Payload;
                rawMessage.Payload = keyStoreToUse.Decrypt(ciperText);
            }
        }
    }
}
