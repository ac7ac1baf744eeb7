/*
 * Tracks Bluetooth addresses rather than connections, in the same pattern as the session cache.
 * Lookups refresh a sliding ten-second window, a miss on a stale entry removes it, and
 * CheckExpiration runs only from the timer. Nothing is released on expiry; entries are plain
 * address and timestamp pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;
using NLog;

namespace IXNOLIO.AMA.Transport.Cache
{
    /// <summary>
    /// Remembers recently seen Bluetooth addresses for ten seconds after their last lookup, purged
    /// by a one-second timer; the methods that use the dictionary are synchronized with it.
    /// </summary>
    public class IosBackgroundCache
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// An address looked up at t=2 s survives until after t=12 s unless it is looked up again.
        /// </summary>
        private static readonly TimeSpan ValidFor = TimeSpan.FromSeconds(10);
        private readonly Dictionary<ulong, BluetoothAddressCacheItem> cache;

        public IosBackgroundCache()
        {
            cache = new Dictionary<ulong, BluetoothAddressCacheItem>();
            var timer = new Timer(1000);
            timer.Elapsed += OnTimerElapsed;
            timer.Start();
        }

        /// <summary>
        /// Locks on the instance, the same lock the timer's purge takes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddAddress(ulong bluetoothAddress)
        {
            // Adding a known, unexpired address only refreshes its timestamp instead of replacing
            // the item.
            if (IsAddressInCache(bluetoothAddress))
            {
                return;
            }

            var cacheItem = new BluetoothAddressCacheItem {Address = bluetoothAddress, LastAccess = DateTime.Now};
            cache.Add(bluetoothAddress, cacheItem);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsAddressInCache(ulong address)
        {
            if (!cache.ContainsKey(address))
            {
                return false;
            }


            var cacheItem = cache[address];
            // A stale entry is removed on the spot, so the caller sees false even if the timer has
            // not run yet.
            if (cacheItem.LastAccess.Add(ValidFor) < DateTime.Now)
            {
                Log.Trace($"[CACHE] Address {cacheItem.Address:x} is outdated and is removed");
                Remove(address);
                return false;
            }

            cacheItem.LastAccess = DateTime.Now;

            return true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Remove(ulong address)
        {
            cache.Remove(address);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckExpiration()
        {
            // Two passes because the dictionary cannot change while its Values are being
            // enumerated.
            var itemsToRemove = new List<ulong>();

            foreach (var cacheItem in cache.Values.AsEnumerable())
            {
                if (cacheItem.LastAccess.Add(ValidFor) < DateTime.Now)
                {
                    // The :x format writes the address as hexadecimal.
                    Log.Trace($"[CACHE] Address {cacheItem.Address:x} is outdated and is removed");
                    itemsToRemove.Add(cacheItem.Address);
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
