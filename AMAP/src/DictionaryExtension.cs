/*
 * Provides a take-and-remove lookup used to claim a waiting response source from a dictionary.
 */
using System.Collections.Generic;

namespace AMAP
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// Returns default(TValue) for an absent key. A stored null is returned but left in place;
        /// for value types the null check is always true, and Remove on an absent key does nothing.
        /// </summary>
        public static TValue GetAndRemove<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            dictionary.TryGetValue(key, out TValue value);
            if (value != null)
            {
                dictionary.Remove(key);
            }
            return value;
        }
    }
}
