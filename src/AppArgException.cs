/*
 * Exception type with no members of its own, so callers can catch it apart from other exceptions.
 */
using System;

namespace PrileDor
{
    public class AppArgException : Exception
    {
        public AppArgException() { }
        public AppArgException(string message) : base(message) { }
        public AppArgException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Serialization constructor that hands the stored exception data straight to the base
        /// class.
        /// </summary>
        protected AppArgException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }
}
