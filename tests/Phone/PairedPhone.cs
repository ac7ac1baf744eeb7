/*
 * Pairs a phone object with the running service over a TCP link on port 8888 when constructed, and
 * unpairs it on disposal, so that an xUnit class fixture can share one paired phone across a test
 * class. The constructor removes the stored key for the device ID, starts the link, and then
 * blocks until the service logs that pairing has completed. WaitForAsync subscribes to the phone's
 * Received event and completes with the first matching message, so it must be called before the
 * action that makes the phone receive it.
 */
using System;
using System.Threading.Tasks;
using AMAP.Messages;
using AMAP.Security;
using IXNOLIO.AMA.DeviceService;
using Phone;
using Tests.Service;
using Tests.Tcp;

namespace Tests.Phone
{
    /// <summary>
    /// The phone stand-in paired with the running service over TCP, and unpaired again at the end.
    /// </summary>
    public class PairedPhone : IDisposable
    {
        public const string Upn = "bob@corp.example";

        private readonly TcpLink link;

        public PairedPhone()
        {
            Service = new ServiceFixture().Service;
            KeyStore.GetKeyStore("1234567890abcd").RemoveKey();
            // The log count is taken before the link starts, so that a completion line from an
            // earlier pairing is not taken for this one.
            int logged = LogCapture.Count;
            link = new TcpLink(8888);
            Phone = new global::Phone.Phone(Upn, link);
            link.Start();
            // Blocks for up to 20 seconds, and the TimeoutException then fails every test of a
            // class that uses this fixture.
            if (!LogCapture.WaitForAsync("Handling of pairing request is completed", logged, 20).Result)
            {
                throw new TimeoutException("The phone did not pair.");
            }
        }

        internal BleService Service { get; }

        public global::Phone.Phone Phone { get; }

        /// <summary>
        /// Call before the action that makes the phone receive the message; await after it.
        /// </summary>
        public Task<T> WaitForAsync<T>(Func<T, bool> match = null) where T : AmaMessage
        {
            var received = new TaskCompletionSource<T>();
            Action<AmaMessage> handler = null;
            // The handler is assigned after it is declared, so the lambda can unsubscribe itself
            // once a message matches; messages that do not match leave it attached.
            handler = message =>
            {
                if (message is T expected && (match == null || match(expected)))
                {
                    Phone.Received -= handler;
                    received.TrySetResult(expected);
                }
            };
            Phone.Received += handler;
            // If nothing matches within 10 seconds, the Assert inside TimeoutAfterSeconds fails
            // the returned task.
            return received.Task.TimeoutAfterSeconds(10);
        }

        public void Dispose()
        {
            int logged = LogCapture.Count;
            // The disconnect starts from the phone side, and the service's log line for the end of
            // disposing is awaited before the link is closed.
            Phone.RunAsync("disconnect").Wait();
            LogCapture.WaitForAsync("Disposing finished", logged).Wait();
            link.Dispose();
            KeyStore.GetKeyStore("1234567890abcd").RemoveKey();
            // The phone's own key ID is cleared as well as the device ID's key.
            KeyStore.GetKeyStore(Phone.KeyId).RemoveKey();
        }
    }
}
