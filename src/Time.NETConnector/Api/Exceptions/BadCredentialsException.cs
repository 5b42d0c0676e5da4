/*
 * Thrown by the REST controller when the status maps to AUTH_INVALID_CREDENTIALS.
 */
using System;

namespace Time.NETConnector.Api.Exceptions
{
    public class BadCredentialsException : Exception
    {
        public BadCredentialsException(string message) : base(message)
        {
        }
    }
}
