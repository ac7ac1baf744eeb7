/*
 * Attribute-client event that carries one service UUID string.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class GroupFoundEvent : HciEvent
    {
        internal string ServiceUuid { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.AttributeClient;
        }
    }
}
