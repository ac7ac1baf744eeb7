/*
 * Base for decoded events. Each subclass fixes its command class, while the method code and raw
 * bytes are set after construction through the setters, and the connection handle ties the event
 * to a link.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    abstract class HciEvent : IHciEvent
    {
        public ushort ConnectionHandle { get; set; }
        private byte[] data;
        private ushort methodCode;

        protected HciEvent() { }

        public abstract CommandClass GetCommandClass();

        public ushort GetMethodCode()
        {
            return methodCode;
        }

        public void SetMethodCode(ushort code)
        {
            methodCode = code;
        }

        public byte[] GetData()
        {
            return data;
        }

        public void SetData(byte[] rawData)
        {
            data = rawData;
        }
    }
}
