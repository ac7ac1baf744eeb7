using System;

namespace TransportAPI
{
    /// <summary>
    /// A transport could not deliver data to or fetch it from the device.
    /// </summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message) : base(message)
        {
        }
    }
}
