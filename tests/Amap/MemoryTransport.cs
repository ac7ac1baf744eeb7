using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using AMAP;

namespace Tests.Amap
{
    /// <summary>
    /// One end of an in-memory link: what is sent arrives in order at the peer's DataDelegate on
    /// a thread of its own. Drop decides per sent chunk whether it is lost.
    /// </summary>
    internal class MemoryTransport : IAmapTransport
    {
        private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        private int sent;

        private MemoryTransport()
        {
            new Thread(() =>
            {
                foreach (var data in outgoing.GetConsumingEnumerable())
                {
                    Peer.DataDelegate?.Invoke(data);
                }
            }) { IsBackground = true }.Start();
        }

        public AmapDelegates.RawDataDelegate DataDelegate { get; set; }

        public MemoryTransport Peer { get; private set; }

        /// <summary>Gets the number of the chunk (from 0) and says whether to lose it.</summary>
        public Func<int, byte[], bool> Drop { get; set; } = (n, data) => false;

        public static (MemoryTransport, MemoryTransport) CreatePair()
        {
            var a = new MemoryTransport();
            var b = new MemoryTransport();
            a.Peer = b;
            b.Peer = a;
            return (a, b);
        }

        public Task SendAsync(byte[] rawData)
        {
            if (!Drop(sent++, rawData))
            {
                outgoing.Add(rawData);
            }

            return Task.CompletedTask;
        }
    }
}
