/*
 * Ties each ResponseCode member to a numeric status and a message, which are read back by
 * reflection. Of looks up the attribute on the member's field, and GetResponseCode scans all
 * members for a matching status and falls back to UNKNOWN.
 */
using System;
using System.Reflection;

namespace Time.NETConnector.Api.Rest
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ResponseAttribute : Attribute
    {
        public int Code { get; private set; }
        public string Message { get; private set; }

        public ResponseAttribute(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public static ResponseAttribute Of(ResponseCode responseCode)
        {
            return typeof(ResponseCode).GetField(responseCode.ToString()).GetCustomAttribute<ResponseAttribute>();
        }

        public static ResponseCode GetResponseCode(int code)
        {
            foreach (ResponseCode responseCode in Enum.GetValues(typeof(ResponseCode)))
            {
                // Of is dereferenced for every member scanned, so each member needs the attribute;
                // when two members share a code, the first in Enum.GetValues order wins.
                if (Of(responseCode).Code == code)
                {
                    return responseCode;
                }
            }
            return ResponseCode.UNKNOWN;
        }
    }
}
