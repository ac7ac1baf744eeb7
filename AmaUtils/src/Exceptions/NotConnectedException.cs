using System;

namespace AmaUtils.Exceptions
{
    /// <summary>
    /// The device cannot be reached.
    /// </summary>
    public class NotConnectedException : Exception
    {
        public NotConnectedException() : base("The device cannot be reached.")
        {
        }
    }
}
