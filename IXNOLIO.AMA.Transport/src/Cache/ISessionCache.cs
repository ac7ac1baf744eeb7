using System.Collections.Generic;
using IXNOLIO.AMA.Transport.Connection;

namespace IXNOLIO.AMA.Transport.Cache
{
    /// <summary>
    /// Sessions keyed by DeviceId whose entries may expire between calls.
    /// </summary>
    public interface ISessionCache
    {
        void AddSession(IConnection device);

        IEnumerable<IConnection> GetAllSessions();

        IConnection Get(string deviceId);

        /// <summary>
        /// May remove an expired entry as a side effect, so a false result can change the cache.
        /// </summary>
        bool IsDeviceInCache(string deviceId);

        /// <summary>
        /// Remove the device with the specific device id from the cache 
        /// </summary>
        /// <param name="deviceId">the device id to remove</param>
        void Remove(string deviceId);

        /// <summary>
        /// Disconnects every cached session before emptying.
        /// </summary>
        void Clear();
    }
}
