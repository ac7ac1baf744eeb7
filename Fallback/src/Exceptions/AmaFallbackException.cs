/*
 * Defines a serializable exception that adds no state or behavior to Exception; each constructor,
 * including the serialization one, passes its arguments straight to the base.
 */
using System;
using System.Runtime.Serialization;

namespace Fallback.Exceptions
{
    [Serializable]
    public class AmaFallbackException : Exception
    {
        public AmaFallbackException() : base() { }

        public AmaFallbackException(string message) : base(message) { }

        public AmaFallbackException(string message, Exception inner) : base(message, inner) { }

        protected AmaFallbackException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
