    /*
     * Contract for a client that sends AMA messages, either without waiting or awaiting a reply
     * message, and holds a settable delegate for received messages.
     */
    using System.Threading;
    using System.Threading.Tasks;
    using NLog;

    namespace AMAP
    {
        public interface IAmapClient
        {
            AmapDelegates.ReceiveDelegate MessageReceivedDelegate { get; set; }

            Task SendAsync(AMAP.Messages.AmaMessage message, CancellationToken cancellationToken);

            Task<AMAP.Messages.AmaMessage> SendWaitingForResponseAsync(AMAP.Messages.AmaMessage message, CancellationToken cancellationToken);
        }
    }
