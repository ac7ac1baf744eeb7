using static IXNOLIO.AMA.Transport.TransportDelegates;

namespace IXNOLIO.AMA.NativeTransport.Watcher
{
    /// <summary>
    /// The interface that all Advertisement Watchers share.
    /// </summary>
    internal interface IAdvertisementWatcher
    {
        /// <summary>
        /// Called to start the watcher
        /// </summary>
        void Start();

        /// <summary>
        /// Called to stop the watcher
        /// </summary>
		void Stop();

        /// <summary>
        /// Property to set the TransportDisabledHandler for notification that the transport is currently disabled.
        /// </summary>
        TransportDisabledDelegate TransportDisabled { get; set; }
    }
}
