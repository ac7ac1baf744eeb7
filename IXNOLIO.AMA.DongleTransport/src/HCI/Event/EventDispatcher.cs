/*
 * Receives every HCI event through OnHciEventReceived and chains each one onto a single task, so
 * Dispatch runs for one event at a time in arrival order. Dispatch picks one of seven events by
 * the event's runtime type and raises it. A failure while handling one event is logged there, so
 * later events still run. Advertisement handlers are only started, and their faults are logged
 * when they happen.
 */
using System;
using System.Threading.Tasks;
using IXNOLIO.AMA.DongleTransport.Advertisements;
using NLog;

namespace IXNOLIO.AMA.DongleTransport.HCI.Event
{
    /// <summary>
    /// The single dispatcher ComDataService hands every HCI event to. It raises the event that
    /// matches the event's type on a worker task, one event after another in arrival order, so the
    /// serial port's thread is never held by a subscriber.
    /// </summary>
    internal class EventDispatcher : IEventDispatcher
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly EventDispatcher Instance = new EventDispatcher();

        private readonly object queueLock = new object();
        /// <summary>
        /// The tail of the chain. It starts completed, so the first event is dispatched at once.
        /// Each new event is attached after the current tail.
        /// </summary>
        private Task queue = Task.CompletedTask;

        private EventDispatcher()
        {
        }

        public event EventDelegates.BleAdvertisementDelegate AdvertisementReceived;

        public event EventDelegates.NotificationDelegate DataReceived;

        public event EventDelegates.DisconnectionDelegate DisconnectReceived;

        public event EventDelegates.ConnectionDelegate ConnectionEventReceived;

        public event EventDelegates.AttributeValueDelegate AttributeValueReceived;

        public event EventDelegates.ProcedureCompletedDelegate ProcedureCompletedReceived;

        public event EventDelegates.GroupFoundDelegate GroupFoundReceived;

        public static IEventDispatcher GetInstance()
        {
            return Instance;
        }

        public void OnHciEventReceived(object sender, HciEventArgs args)
        {
            // Without the lock, two callers could read the same tail and attach to it side by
            // side, and their events would lose their order.
            lock (queueLock)
            {
                // ContinueWith without options runs even when the previous step faulted, so one
                // failure never stalls the chain. TaskScheduler.Default puts the work on the
                // thread pool, whatever scheduler the caller has.
                queue = queue.ContinueWith(_ => Dispatch(args.HciEvent), TaskScheduler.Default);
            }
        }

        private void Dispatch(IHciEvent hciEvent)
        {
            try
            {
                switch (hciEvent)
                {
                    case ScanResponseEvent scanResponse:
                        // A null result raises nothing.
                        var advertisement = AmaAdvertisement.FromScanResponse(scanResponse);
                        if (advertisement != null)
                        {
                            RaiseAdvertisementReceived(advertisement);
                        }
                        break;
                    // Checked before ConnectionEvent, which it derives from.
                    case DisconnectedEvent disconnected:
                        DisconnectReceived?.Invoke(disconnected);
                        break;
                    case ConnectionEvent connection:
                        ConnectionEventReceived?.Invoke(connection);
                        break;
                    // Notifications and both kinds of indication go to DataReceived. Any other
                    // attribute value falls through to the next case.
                    case AttributeValue attributeValue when attributeValue.AttributeType == AttributeType.Notify
                        || attributeValue.AttributeType == AttributeType.Indicate || attributeValue.AttributeType == AttributeType.IndicateRspReq:
                        DataReceived?.Invoke(attributeValue);
                        break;
                    case AttributeValue attributeValue:
                        AttributeValueReceived?.Invoke(attributeValue);
                        break;
                    case ProcedureCompleted procedureCompleted:
                        ProcedureCompletedReceived?.Invoke(procedureCompleted);
                        break;
                    case GroupFoundEvent groupFound:
                        GroupFoundReceived?.Invoke(groupFound);
                        break;
                }
            }
            catch (Exception e)
            {
                // A null event matches no case above, so the null-conditional only guards the
                // name.
                Log.Error(e, $"Handling {hciEvent?.GetType().Name} failed: {e.Message}");
            }
        }

        /// <summary>
        /// Starts every advertisement handler without awaiting it: a pairing handler waits for the
        /// connection event, which comes through this same queue.
        /// </summary>
        private void RaiseAdvertisementReceived(AmaAdvertisement advertisement)
        {
            if (AdvertisementReceived == null)
            {
                return;
            }

            foreach (EventDelegates.BleAdvertisementDelegate handler in AdvertisementReceived.GetInvocationList())
            {
                // The task may be null, hence the null-conditional. The continuation fires only on
                // fault, so a handler that succeeds is never awaited.
                handler(advertisement)?.ContinueWith(task => Log.Error(task.Exception, "Handling an advertisement failed."), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
    }
}
