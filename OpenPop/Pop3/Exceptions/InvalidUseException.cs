using System;
using OpenPop.Pop3.Exceptions;
namespace OpenPop.Pop3.Exceptions
{
    /// <summary>
    /// Exception thrown when a function has been invoked without following
    /// the needed structure of use. i.e.: A method can only be used after
    /// another method has been used.
    /// </summary>
    public class InvalidUseException : PopClientException
    {
        /// <summary>
        /// Create a new InvalidUseException
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public InvalidUseException(string message) : base(message)
        {
        }
    }
}
