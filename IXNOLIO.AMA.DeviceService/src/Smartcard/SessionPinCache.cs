/*
 * Keeps a process-wide singleton map from PIN string to cache item, holding each entry for 24
 * hours. A System.Timers.Timer fires every minute on a thread-pool thread and, under the same lock
 * the public methods use, removes entries whose CacheTime plus 24 hours lies before the current
 * local time. Entries are keyed by Pin, so a second add for the same PIN is refused and the first
 * entry keeps its original time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using NLog;
using Timer = System.Timers.Timer;

namespace IXNOLIO.AMA.DeviceService.Smartcard
{
    public class SessionPinCacheItem
    {
        public bool VerificationNeeded { get; set; }
        public string Pin { get; set; }
        public string ProcessName { get; set; }
        
        public DateTime CacheTime { get; set; }
    }
    
    public class SessionPinCache
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan ValidFor = TimeSpan.FromHours(24);
        /// <summary>
        /// Every access locks it: the timer callback runs on a thread-pool thread while callers
        /// use it from others.
        /// </summary>
        private readonly Dictionary<string,SessionPinCacheItem> cache;
        /// <summary>
        /// Built by the static initializer, so the expiry timer starts running as soon as the class
        /// is first used.
        /// </summary>
        private static SessionPinCache instance = new SessionPinCache();

        private SessionPinCache()
        {
            cache = new Dictionary<string, SessionPinCacheItem>();
            // With 60,000 ms between checks, an entry can stay up to about a minute past its 24
            // hours.
            var timer = new Timer(60 * 1000); // check cache every minute
            timer.Elapsed += OnTimerElapsed;
            timer.Start();
        }

        public static SessionPinCache GetInstance()
        {
            return instance;
        }

        public void AddPin(SessionPinCacheItem sessionPinCacheItem)
        {
            // The caller's item gets its time stamp even when it is then refused as a duplicate.
            sessionPinCacheItem.CacheTime = DateTime.Now;
            lock (cache)
            {
                // HasPin locks the same object again; the lock is re-entrant on the same thread,
                // so this nesting works. A null Pin throws from the key lookup.
                if (HasPin(sessionPinCacheItem.Pin))
                {
                    Log.Warn("SessionPin already in Cache, won't add!");
                    return;
                }
                sessionPinCacheItem.CacheTime = DateTime.Now;
                cache.Add(sessionPinCacheItem.Pin, sessionPinCacheItem);
            }
        }

        /// <summary>
        /// Returns the stored object itself, so changes the caller makes to it show up in the
        /// cache.
        /// </summary>
        public SessionPinCacheItem GetSessionPin(string pin)
        {
            lock (cache)
            {
                if (cache.TryGetValue(pin, out var sessionPinCacheItem))
                    return sessionPinCacheItem;

                return null;
            }
        }

        public bool HasPin(string pin)
        {
           lock (cache)
           {
               return cache.Keys.Contains(pin);
           }
        }

        public void Clear()
        {
            Log.Info("Clearing all entries...");
            lock (cache)
            {
                cache.Clear();
            }
        }

        /// <summary>
        /// Must run while the lock is held; its only caller is OnTimerElapsed. Keys are collected
        /// first because removing from the dictionary while enumerating Keys would throw. Example:
        /// an entry stamped at 10:00 is removed at the first tick after 10:00 the next day.
        /// </summary>
        private void CheckExpiration()
        {
            var deleteList = new List<string>();
            foreach (string key in cache.Keys)
            {
                if (cache.TryGetValue(key, out var session))
                {
                    if (session.CacheTime.Add(ValidFor) < DateTime.Now)
                    {
                        Log.Trace("[CACHE] Removing outdated pin.");
                        deleteList.Add(key);
                    }
                }
            }

            foreach (string key in deleteList)
            {
                cache.Remove(key);
            }
        }

        private void OnTimerElapsed(object sender, EventArgs e)
        {
            lock (cache)
            {
                CheckExpiration();
            }
        }
    }
}
