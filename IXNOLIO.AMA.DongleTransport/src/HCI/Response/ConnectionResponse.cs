/*
 * Reply to a connection command holding the link handle and the result; its class and method code
 * 0 mirror the routing in ResponseCreator.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Response
{
    class ConnectionResponse : HciResponse
    {
        public ushort ConnectionHandle { get; set; }

        public override CommandClass GetCommandClass()
        {
            return CommandClass.Connection;
        }

        public override ushort GetMethodCode()
        {
            return 0;
        }

        /// <summary>
        /// Three bytes: one handle byte plus the two result bytes that ResponseCreator reads.
        /// </summary>
        protected byte GetDataLength()
        {
            return 3;
        }
    }
}
