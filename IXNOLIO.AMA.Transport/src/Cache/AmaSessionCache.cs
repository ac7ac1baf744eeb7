/*
 * Keeps open connections by device id for five seconds past their last lookup. AddSession, Get and
 * IsDeviceInCache share one sliding-expiry check. A hit refreshes the timestamp, and a stale entry
 * is dropped on lookup. A one-second timer also purges entries nobody looked up. Expired entries
 * are dropped without being disconnected; only Clear disconnects them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using IXNOLIO.AMA.Transport.Connection;
using NLog;

namespace IXNOLIO.AMA.Transport.Cache
{
    public class AmaSessionCache : ISessionCache
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Sliding window: an entry touched at t=3 s stays valid until t=8 s, and the comparison is
        /// strict, so at exactly t=8 s it is still kept.
        /// </summary>
        private static readonly TimeSpan ValidFor = TimeSpan.FromSeconds(5);
        private readonly Dictionary<string, AmaCacheItem> cache;

        public AmaSessionCache()
        {
            cache = new Dictionary<string, AmaCacheItem>();
            // Timer callbacks run on thread-pool threads, so every method that uses the dictionary
            // is synchronized.
            var timer = new Timer(1000);
            timer.Elapsed += OnTimerElapsed;
            timer.Start();
        }

        /// <summary>
        /// Synchronized locks on this instance and the lock is reentrant, so IsDeviceInCache can
        /// call Remove while holding it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddSession(IConnection device)
        {
            // A live entry wins: its timestamp is refreshed and the passed connection is ignored.
            // An expired entry is removed here first, so the Add below then succeeds.
            if (IsDeviceInCache(device.DeviceId))
            {
                return;
            }

            var cacheItem = new AmaCacheItem {Device = device, LastAccess = DateTime.Now};
            cache.Add(device.DeviceId, cacheItem);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IEnumerable<IConnection> GetAllSessions()
        {
            // A copy, so that enumerating it after the cache changes does not throw.
            return cache.Values.Select(cacheItem => cacheItem.Device).ToList();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public IConnection Get(string deviceId)
        {
            // Returns null for an unknown or expired id; a hit also extends the entry's life.
            return !IsDeviceInCache(deviceId) ? null : cache[deviceId].Device;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsDeviceInCache(string deviceId)
        {
            if (!cache.ContainsKey(deviceId))
            {
                return false;
            }

            var cacheItem = cache[deviceId];
            if (cacheItem.LastAccess.Add(ValidFor) < DateTime.Now)
            {
                Log.Info("Session " + cacheItem.Device.DeviceId + " is outdated and is removed");
                Remove(deviceId);
                return false;
            }

            cacheItem.LastAccess = DateTime.Now;

            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Remove(string deviceId)
        {
            cache.Remove(deviceId);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Clear()
        {
            // Starts a disconnect on each session without awaiting it, then empties the
            // dictionary.
            foreach (var cacheItem in cache.Values.AsEnumerable())
            {
                cacheItem.Device.DisconnectAsync();
            }

            cache.Clear();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CheckExpiration()
        {
            // Keys are gathered first because removing from the dictionary while enumerating its
            // Values would throw.
            var itemsToRemove = new List<string>();

            foreach (var cacheItem in cache.Values.AsEnumerable())
            {
                if (cacheItem.LastAccess.Add(ValidFor) < DateTime.Now)
                {
                    Log.Info("[CACHE] Session " + cacheItem.Device.DeviceId + " is outdated and is removed");
                    itemsToRemove.Add(cacheItem.Device.DeviceId);
                }
            }

            foreach (var itemId in itemsToRemove)
            {
                cache.Remove(itemId);
            }
        }

        private void OnTimerElapsed(object sender, EventArgs e)
        {
            CheckExpiration();
        }
    }
}
