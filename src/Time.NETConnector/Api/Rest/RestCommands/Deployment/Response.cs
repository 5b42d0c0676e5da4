/*
 * Maps an integer status code to a Status value: -1 gives ERROR, and any other code gives OK.
 */
namespace Time.NETConnector.Api.Rest.RestCommands.Deployment
{
    public class Response
    {
        public enum Status
        {
            OK = 0,
            ERROR = -1,
            /// <summary>
            /// Shares the value 0 with OK, so the two compare equal.
            /// </summary>
            UNKOWN = 0,
        }

        public static Status GetStatus(int statusCode)
        {
            switch(statusCode)
            {
                case -1:
                    return Status.ERROR;
                default:
                    return Status.OK;
            }
        }
    }
}
