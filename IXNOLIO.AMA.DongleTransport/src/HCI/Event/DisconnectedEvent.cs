/*
 * Link event plus a disconnect reason code, reported under the connection class.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class DisconnectedEvent : ConnectionEvent
    {
        public ushort Reason { get; set; }
        public override CommandClass GetCommandClass()
        {
            return CommandClass.Connection;
        }
    }
}
