/*
 * Contract for raising a transport-wide failure to one settable handler.
 */
namespace IXNOLIO.AMA.Transport
{
    public interface ITransportDesasterDetector
    {
        TransportDelegates.TransportDesasterDelegate OnTransportDesaster { get; set; }
        void TransportDesasterHappened();
    }
}
