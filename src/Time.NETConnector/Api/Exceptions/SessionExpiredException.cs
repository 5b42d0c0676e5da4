/*
 * Thrown by the REST controller when the status maps to AUTH_NOT_LOGGED_IN.
 */
using System;

namespace Time.NETConnector.Api.Exceptions
{
    public class SessionExpiredException : Exception
    {
        public SessionExpiredException(string message) : base(message)
        {
        }
    }
}
