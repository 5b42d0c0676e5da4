/*
 * Declares a void callback that is handed an Exception when invoked.
 */
using System;

namespace Time.NETConnector.Api.WS
{
    public delegate void SocketFailureHandler(Exception ex);
}
