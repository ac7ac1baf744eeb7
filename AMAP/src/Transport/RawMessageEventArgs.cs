/*
 * Carries a complete raw message from the receiver to the client, which decrypts its payload in
 * place.
 */
using System;

namespace AMAP.Transport
{
    public class RawMessageEventArgs : EventArgs
    {
        public RawMessageEventArgs(RawMessage message)
        {
            Message = message;
        }

        public RawMessage Message { get; }
    }
}
