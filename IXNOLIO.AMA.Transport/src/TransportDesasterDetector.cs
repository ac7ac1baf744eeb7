/*
 * One shared instance, built once by the static initializer behind a private constructor, forwards
 * TransportDesasterHappened to the current handler; with no handler it does nothing.
 */
namespace IXNOLIO.AMA.Transport
{
    public class TransportDesasterDetector : ITransportDesasterDetector
    {

        private static readonly ITransportDesasterDetector Instance = new TransportDesasterDetector();

        private TransportDesasterDetector()
        {

        }

        public static ITransportDesasterDetector GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// Assigning replaces any earlier handler; += combines them.
        /// </summary>
        public TransportDelegates.TransportDesasterDelegate OnTransportDesaster { get; set; }

        public void TransportDesasterHappened()
        {
            OnTransportDesaster?.Invoke();
        }
    }
}
