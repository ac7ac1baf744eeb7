/*
 * Base for command replies: subclasses supply the class and method code, and Result holds the raw
 * outcome.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Response
{
    abstract class HciResponse : IHciResponse
    {
        public uint Result { get; set; }
        protected HciResponse()
        {

        }

        public abstract CommandClass GetCommandClass();

        public abstract ushort GetMethodCode();
    }
}
