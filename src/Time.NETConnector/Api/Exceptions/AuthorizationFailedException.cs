/*
 * Exception that carries only a message text.
 */
using System;

namespace Time.NETConnector.Api.Exceptions
{
    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException(string message) : base(message)
        {
        }
    }
}
