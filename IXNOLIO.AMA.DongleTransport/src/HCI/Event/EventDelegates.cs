/*
 * Callback signatures through which parsed events reach their subscribers, one per event kind.
 * They are nested in EventDelegates, so callers name them as EventDelegates members.
 */
using System.Threading.Tasks;
using IXNOLIO.AMA.Transport.Advertisements;

namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    class EventDelegates
    {
        /// <summary>
        /// Event delegate signatures; only the advertisement handler is asynchronous.
        /// </summary>
        public delegate void ConnectionDelegate(ConnectionEvent connectionEvent);
        public delegate void DisconnectionDelegate(DisconnectedEvent disconnectedEvent);
        public delegate void ProcedureCompletedDelegate(ProcedureCompleted procedureCompleted);
        public delegate void GroupFoundDelegate(GroupFoundEvent groupFoundEvent);
        public delegate void AttributeValueDelegate(AttributeValue attributeValue);
        /// <summary>
        /// It has the same signature as AttributeValueDelegate, and both receive an AttributeValue.
        /// </summary>
        public delegate void NotificationDelegate(AttributeValue attributeValue);
        public delegate Task BleAdvertisementDelegate(IAmaAdvertisement adv);
    }
}
