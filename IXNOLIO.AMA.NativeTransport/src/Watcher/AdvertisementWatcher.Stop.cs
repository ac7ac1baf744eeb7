namespace IXNOLIO.AMA.NativeTransport.Watcher
{
    internal abstract partial class AdvertisementWatcher
    {
        /// <summary>
        /// Stops the platform watcher and removes the handlers Start added, so a later Start
        /// subscribes them exactly once again.
        /// </summary>
        public void Stop()
        {
            if (Watcher == null)
            {
                return;
            }

            Log.Debug($"Stopping {GetType().FullName}");

            // Received goes first so nothing is handled while stopping; Stopped stays until the
            // watcher has reported its stop.
            Watcher.Received -= WatcherOnReceived;
            Watcher.Stop();
            Watcher.Stopped -= WatcherStopped;
        }
    }
}
