/*
 * Attribute-client event reporting the end of a procedure as a success flag plus a raw status
 * code.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class ProcedureCompleted : HciEvent
    {
        public bool Successful { get; set; }
        public ushort Status { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.AttributeClient;
        }
    }
}
