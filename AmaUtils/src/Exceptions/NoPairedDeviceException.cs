using System;

namespace AmaUtils.Exceptions
{
    /// <summary>
    /// No device is paired.
    /// </summary>
    public class NoPairedDeviceException : Exception
    {
        public NoPairedDeviceException() : base("No device is paired.")
        {
        }
    }
}
