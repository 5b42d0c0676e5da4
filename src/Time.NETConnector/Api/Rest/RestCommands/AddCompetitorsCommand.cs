/*
 * Posts new competitors of one event to the service and returns the competitors it created. The
 * event id fills the {eventId} segment of the path and the list is sent as the JSON body. An ERROR
 * status becomes a RestApiException; other failing statuses are already thrown by the controller.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Api.Exceptions;
using Time.NETConnector.Api.Rest.RestCommands.Deployment;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class AddCompetitorsCommand : IRestCommand<List<CompetitorDto>>
    {
        private static readonly string _API_ADD_COMPETITORS = "/melrilor/api/events/{eventId}/competitors/";

        private string _eventId;
        private List<CompetitorCreateDto> _competitors;

        /// <summary>
        /// Creates a command to add competitors to an event.
        /// </summary>
        /// <param name="eventId">The ID of the event</param>
        /// <param name="competitors">The competitors to be created</param>
        public AddCompetitorsCommand(string eventId, List<CompetitorCreateDto> competitors)
        {
            _eventId = eventId;
            _competitors = competitors;
        }

        public Task<List<CompetitorDto>> ExecuteAsync(Mt1RestApiController api)
        {
            // Runs the blocking Execute on a thread-pool thread instead of using the controller's
            // ExecuteAsync.
            return Task.Run(() => Execute(api));
        }

        public List<CompetitorDto> Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_ADD_COMPETITORS, Method.POST);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            request.AddJsonBody(_competitors);
            ResponseDto<List<CompetitorDto>> data = api.Execute<List<CompetitorDto>>(request);
            // The controller hands back status -1 instead of throwing, so the error case has to be
            // checked here.
            if (Response.GetStatus(data.Status) == Response.Status.ERROR)
            {
                throw new RestApiException(ResponseCode.UNKNOWN, "Competitors could not be added.");
            }
            return data.Data;
        }
    }
}
