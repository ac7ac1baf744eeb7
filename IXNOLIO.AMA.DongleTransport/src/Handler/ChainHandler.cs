using AmaUtils;
using IXNOLIO.AMA.Transport.Advertisements;
using IXNOLIO.AMA.Transport.Connection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using static IXNOLIO.AMA.Transport.TransportDelegates;
using IXNOLIO.AMA.DongleTransport.Connection;

namespace IXNOLIO.AMA.DongleTransport.Handler
{
    /// <summary>
    /// Chains execution of handlers associated to advertisements
    /// Only checks if the handler could be valid for the advertisements, but not whether his own parameter rules 
    /// are fulfilled. This is done in the methods of the respective handlers.
    /// </summary>
    internal class ChainHandler : IAdvertisementHandler
    {
        readonly IList<IAdvertisementHandler> handlers;
        /// <summary>
        /// This list is not locked, so the duplicate check assumes calls do not race on separate
        /// threads.
        /// </summary>
        readonly List<string> currentlyProcessedAdvertisements = new List<string>();
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public ChainHandler()
        {
            handlers = new List<IAdvertisementHandler>();
        }

        public async Task HandleAsync(IAmaAdvertisement advertisement)
        {
            // No advertisement is handled while a login is running; it is dropped, not queued.
            if (LoginStateHolder.LoginIn())
            {
                Log.Debug("Processing a login, so no advertisement handling!");
                return;
            }
            // An advertisement for a device that is still being processed is dropped, so awaited
            // handlers cannot run again for the same device.
            if (!currentlyProcessedAdvertisements.Contains(advertisement.DeviceId))
            {
                currentlyProcessedAdvertisements.Add(advertisement.DeviceId);
                try
                {
                    foreach (IAdvertisementHandler handler in handlers)
                    {
                        if (handler.Supports(advertisement))
                        {
                            // Handlers run one after another, and each sees whatever earlier
                            // handlers changed.
                            await handler.HandleAsync(advertisement);
                        }
                    }
                }
                finally
                {
                    // The finally block frees the device id even when a handler throws, so later
                    // advertisements from that device are still handled.
                    try
                    {
                        currentlyProcessedAdvertisements.Remove(advertisement.DeviceId);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        Log.Warn($"Could not remove advertisment for device '{advertisement.DeviceId}' from list of currently processed advertisements: {ex.Message}");
                    }
                }
            }
        }

        public bool Supports(IAmaAdvertisement advertisement)
        {
            // It always returns true, so a chain handler can be placed inside another chain.
            return true;
        }

        /// <summary>
        /// Register a handler. The handler will be executed even if the previous handlers modified
        /// the {@see IAmaAdvertisement}
        /// </summary>
        /// <param name="handler">the handler to register</param>
        public void AddHandler(IAdvertisementHandler handler)
        {
            handlers.Add(handler);
        }

    }
}
