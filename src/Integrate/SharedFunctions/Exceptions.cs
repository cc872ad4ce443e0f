/*
 * Three exception types that carry only a message, with DeprecatedException also supplying a
 * default one. All three derive directly from Exception, so a catch of PmsException does not catch
 * PmsAuthenticationException.
 */
using System;

namespace Integrate.SharedFunctions.Exceptions
{
    public class PmsException : Exception
    {
        public PmsException(string message) : base(message)
        {
        }
    }

    public class PmsAuthenticationException : Exception
    {
        public PmsAuthenticationException(string message) : base(message)
        {
        }
    }

    public class DeprecatedException : Exception
    {
        public DeprecatedException() : base("This request type has been retired")
        {
        }

        public DeprecatedException(string message) : base(message)
        {
        }
    }
}
