/*
 * Fans each received advertisement out to a list of handlers, in the order they were added, and
 * awaits each handler that reports support. The AdvertisementReceived callback sees every
 * advertisement first. After that, handling is skipped while a login is in progress. An
 * advertisement whose DeviceId is already being handled is dropped rather than queued. The
 * DeviceId is released in a finally block, so a handler that throws does not block later
 * advertisements of that device.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AmaUtils;
using IXNOLIO.AMA.NativeTransport.Advertisements;
using NLog;

namespace IXNOLIO.AMA.NativeTransport.Handler
{
    internal class ChainHandler : IAdvertisementHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public delegate void AdvertisementReceivedDelegate(AmaAdvertisement adv);
        /// <summary>
        /// Filled through AddHandler and iterated in insertion order.
        /// </summary>
        private readonly IList<IAdvertisementHandler> handlers;

        /// <summary>
        /// Watcher callbacks arrive on several threads, so the list is used only under its lock.
        /// </summary>
        private readonly List<string> currentlyProcessedAdvertisements = new List<string>();

        /// <summary>
        /// Invoked for every advertisement before the login and duplicate checks, so it also sees
        /// advertisements that are then skipped.
        /// </summary>
        public AdvertisementReceivedDelegate AdvertisementReceived { get; set; }

        public ChainHandler()
        {
            handlers = new List<IAdvertisementHandler>();
        }

        #region IAdvertisementHandler implementation

        public async Task HandleAsync(AmaAdvertisement advertisement)
        {
            AdvertisementReceived?.Invoke(advertisement);

            if (LoginStateHolder.LoginIn())
            {
                Log.Trace("Processing a login, so no advertisement handling!");
                // do not handle advertisements while a login into the same transport is happening
                return;
            }

            lock (currentlyProcessedAdvertisements)
            {
                // A second advertisement of the same device that arrives while the first is still
                // being awaited returns here and is lost, not deferred.
                if (currentlyProcessedAdvertisements.Contains(advertisement.DeviceId))
                {
                    return;
                }

                currentlyProcessedAdvertisements.Add(advertisement.DeviceId);
            }

            try
            {
                foreach (var handler in handlers)
                {
                    if (handler.Supports(advertisement))
                    {
                        await handler.HandleAsync(advertisement);
                    }
                }
            }
            finally
            {
                try
                {
                    lock (currentlyProcessedAdvertisements)
                    {
                        currentlyProcessedAdvertisements.Remove(advertisement.DeviceId);
                    }
                }
                catch (ArgumentOutOfRangeException argOutOfRangeEx)
                {
                    Log.Warn($"Could not remove advertisment for device " +
                             $"'{advertisement.DeviceId}' from list of currently processed advertisements: {argOutOfRangeEx.Message}");
                }
            }
        }

        /// <summary>
        /// Always true, so a watcher holding this chain forwards everything, and each inner handler
        /// decides through its own Supports.
        /// </summary>
        public bool Supports(AmaAdvertisement advertisement)
        {
            return true;
        }
        
        #endregion IAdvertisementHandler implementation

        public void AddHandler(IAdvertisementHandler handler)
        {
            handlers.Add(handler);
        }
    }
}
