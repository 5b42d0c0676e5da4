/*
 * Thrown for failing REST statuses and keeps the mapped ResponseCode, which is UNKNOWN when no
 * code matched or the body was empty.
 */
using System;
using Time.NETConnector.Api.Rest;

namespace Time.NETConnector.Api.Exceptions
{
    public class RestApiException : Exception
    {
        public ResponseCode Code { get; private set; }

        public RestApiException(ResponseCode code, string message) : base(message)
        {
            Code = code;
        }
    }
}
