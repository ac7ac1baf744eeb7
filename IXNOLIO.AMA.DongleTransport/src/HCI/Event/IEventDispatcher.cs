/*
 * Turns raw HCI events into typed notifications: implementations take each incoming event through
 * OnHciEventReceived and expose seven events for advertisements, data, disconnects, connections,
 * attribute values, completed procedures and found groups.
 */
namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    internal interface IEventDispatcher
    {
        event EventDelegates.BleAdvertisementDelegate AdvertisementReceived;

        event EventDelegates.NotificationDelegate DataReceived;

        event EventDelegates.DisconnectionDelegate DisconnectReceived;

        event EventDelegates.ConnectionDelegate ConnectionEventReceived;

        event EventDelegates.AttributeValueDelegate AttributeValueReceived;

        event EventDelegates.ProcedureCompletedDelegate ProcedureCompletedReceived;

        event EventDelegates.GroupFoundDelegate GroupFoundReceived;

        /// <summary>
        /// Its (object, HciEventArgs) signature lets it be attached directly as a handler to an
        /// event of that shape.
        /// </summary>
        void OnHciEventReceived(object sender, HciEventArgs args);
    }
}
