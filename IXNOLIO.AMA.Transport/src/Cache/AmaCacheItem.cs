/*
 * Pairs a cached connection with the time it was last looked up.
 */
using System;
using IXNOLIO.AMA.Transport.Connection;

namespace IXNOLIO.AMA.Transport.Cache
{
    internal class AmaCacheItem
    {
        public IConnection Device { get; set; }

        public DateTime LastAccess { get; set; }
    }
}
