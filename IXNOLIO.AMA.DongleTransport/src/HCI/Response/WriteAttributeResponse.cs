/*
 * Reply to an attribute write holding the link handle and the result; its class and method code
 * 0x06 mirror the routing in ResponseCreator.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Response
{
    class WriteAttributeResponse : HciResponse
    {
        public ushort ConnectionHandle { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.AttributeClient;
        }

        public override ushort GetMethodCode()
        {
            return 0x06;
        }
    }
}
