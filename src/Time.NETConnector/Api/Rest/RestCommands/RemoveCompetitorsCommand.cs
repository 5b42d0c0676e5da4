/*
 * Removes several competitors from an event in one DELETE whose JSON body is the list of
 * competitor ids. The result pairs a success flag with the list of strings the server returned.
 * The flag is true only when the mapped status is Status.OK. ExecuteAsync runs Execute on a
 * thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Api.Rest.RestCommands.Deployment;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class RemoveCompetitorsCommand : IRestCommand<Tuple<bool, List<string>>>
    {
        private static readonly string _API_REMOVE_COMPETITORS = "/melrilor/api/events/{eventId}/competitors/";

        private string _eventId;
        private List<string> _competitorIds;

        /// <summary>
        /// Creates a command to remove competitors from an event.
        /// </summary>
        /// <param name="eventId">The ID of the event</param>
        /// <param name="competitorIds">The IDs of the competitors to be removed</param>
        public RemoveCompetitorsCommand(string eventId, List<string> competitorIds)
        {
            _eventId = eventId;
            _competitorIds = competitorIds;
        }

        public Tuple<bool, List<string>> Execute(Mt1RestApiController api)
        {

            RestRequest request = new RestRequest(_API_REMOVE_COMPETITORS, Method.DELETE);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            // The ids travel in the body rather than the path, so only the {eventId} segment is
            // filled in the resource.
            request.AddJsonBody(_competitorIds);

            ResponseDto<List<string>> data = api.Execute<List<string>>(request);
            Response.Status substatuscode = Response.GetStatus(data.Status);

            // The Data list is passed on whatever the status, so the second item is whatever the
            // controller deserialized and does not depend on the flag.
            return new Tuple<bool, List<string>>(substatuscode == Response.Status.OK, data.Data);
        }

        public Task<Tuple<bool, List<string>>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }
    }
}
