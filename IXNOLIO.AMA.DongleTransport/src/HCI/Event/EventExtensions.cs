/*
 * Lets event consumers filter events by comparing their connection handle with the active one.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    static class EventExtensions
    {
        public static bool IsForActualConnectionHandle(this HciEvent hciEvent, ushort actualHandle)
        {
            return hciEvent.ConnectionHandle == actualHandle;
        }
    }
}
