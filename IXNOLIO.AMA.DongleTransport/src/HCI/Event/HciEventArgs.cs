/*
 * Wraps one decoded event so it can travel through a standard .NET event.
 */
using System;

namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class HciEventArgs : EventArgs
    {
        public IHciEvent HciEvent { get; set; }
    }
}
