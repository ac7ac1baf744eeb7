/*
 * Incoming events identify themselves by command class and method code and carry payload bytes.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    internal interface IHciEvent
    {
        CommandClass GetCommandClass();

        ushort GetMethodCode();

        byte[] GetData();
    }
}
