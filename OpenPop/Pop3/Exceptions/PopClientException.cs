using System;

namespace OpenPop.Pop3.Exceptions
{
    /// <summary>
    /// The base of the exceptions thrown by the POP3 client
    /// </summary>
    public abstract class PopClientException : Exception
    {
        /// <summary>
        /// Create a new PopClientException
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        protected PopClientException(string message) : base(message)
        {
        }
    }
}
