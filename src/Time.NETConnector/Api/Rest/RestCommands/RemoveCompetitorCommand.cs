/*
 * Deletes one competitor from an event and reports whether the server answered with an OK status.
 * Both ids fill URL segments. The body is requested as object because only the status is used, and
 * Response.GetStatus from the Deployment namespace maps it to a Status value.
 */
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Api.Rest.RestCommands.Deployment;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class RemoveCompetitorCommand : IRestCommand<bool>
    {
        private static readonly string _API_REMOVE_COMPETITOR = "/melrilor/api/events/{eventId}/competitors/{competitorId}";

        private string _eventId;
        private string _competitorId;

        /// <summary>
        /// Creates a command to remove a competitor from an event.
        /// </summary>
        /// <param name="eventId">The ID of the event</param>
        /// <param name="competitorId">The ID of the competitor to be removed</param>
        public RemoveCompetitorCommand(string eventId, string competitorId)
        {
            _eventId = eventId;
            _competitorId = competitorId;
        }

        public Task<bool> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public bool Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_REMOVE_COMPETITOR, Method.DELETE);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            request.AddParameter("competitorId", _competitorId, ParameterType.UrlSegment);

            var data = api.Execute<object>(request);
            Response.Status substatuscode = Response.GetStatus(data.Status);

            // Every status other than Status.OK becomes false, so the caller cannot tell which
            // non-OK status the server sent.
            return substatuscode == Response.Status.OK;
        }
    }
}
