/*
 * A custom exception with the three usual constructors: none, a message, or a message with an
 * inner exception. It adds no members.
 */
using System;

namespace IntegrateEmisWebService
{
    internal class InvalidOutcomeException : Exception
    {
        public InvalidOutcomeException()
        {
        }

        public InvalidOutcomeException(string message) : base(message)
        {
        }

        public InvalidOutcomeException(string message, Exception innerException) : base(message,
            innerException)
        {
        }
    }
}
