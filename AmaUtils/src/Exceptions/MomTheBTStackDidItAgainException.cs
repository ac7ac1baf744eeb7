using System;

namespace AmaUtils.Exceptions
{
    /// <summary>
    /// The Bluetooth stack failed in a way the connection cannot recover from by itself.
    /// </summary>
    public class MomTheBTStackDidItAgainException : Exception
    {
        public MomTheBTStackDidItAgainException(string message) : base(message)
        {
        }
    }
}
