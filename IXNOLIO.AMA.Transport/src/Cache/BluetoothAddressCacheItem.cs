using System;

namespace IXNOLIO.AMA.Transport.Cache
{
    /// <summary>
    /// Pairs a Bluetooth address with the time it was last seen, used for expiry.
    /// </summary>
    public class BluetoothAddressCacheItem
    {
        public ulong Address { get; set; }

        public DateTime LastAccess { get; set; }
    }
}
