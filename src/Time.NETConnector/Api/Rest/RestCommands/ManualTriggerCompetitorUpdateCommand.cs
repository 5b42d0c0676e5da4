using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    /// <summary>
    /// Posts manual run times for one competitor in a heat and returns the resulting heat run.
    /// </summary>
    public class ManualTriggerCompetitorUpdateCommand : IRestCommand<HeatRunDto>
    {
        private static readonly string _API_MANUAL_TRIGGER_COMPETITOR_UPDATE =
            "/melrilor/api/user/{userId}/events/{eventId}/heat/{heatId}/competitor/{competitorId}/runtimes";

        private string _userId;
        private string _eventId;
        private string _heatId;
        private string _competitorId;

        private bool _resetRunState;
        private List<ManualTriggerDto> _dtos;

        /// <summary>
        /// Creates a command to update a heat within an event, manually adding or modifying any existing run times for a specific competitor.
        /// <para>This endpoint should be used when you need specific control over the run time insertion, and you have made the decision to add a time manually for the given competitor.</para>
        /// <para>NOTE: This may cause results to be overwritten if there are runs from any other devices also attempting to generate a valid run time for the competitor.</para>
        /// <para>NOTE: This can be used to update a live heat, but you MUST preload the live run information... otherwise it will just be treated as a preload heat override.</para>
        /// </summary>
        /// <param name="userId">The user ID of the account owner.</param>
        /// <param name="eventId">The event ID to update</param>
        /// <param name="heatId">The heat ID to update</param>
        /// <param name="competitorId">The competitor ID to manually update the run time of.</param>
        /// <param name="resetRunState">If true, the run state will be reset to PENDING and the existing run time data will be removed before the manual times are applied</param>
        /// <param name="dtos">The collection of ManualTrigger timing points for the competitor and their split definitions</param>
        public ManualTriggerCompetitorUpdateCommand(string userId, string eventId, string heatId, string competitorId, bool resetRunState, List<ManualTriggerDto> dtos)
        {
            _userId = userId;
            _eventId = eventId;
            _heatId = heatId;
            _competitorId = competitorId;
            _resetRunState = resetRunState;
            _dtos = dtos;
        }

        /// <summary>
        /// This is the synchronous twin of ExecuteAsync, and both build the same request. Any
        /// change to the route, parameters or body must be made in both.
        /// </summary>
        public HeatRunDto Execute(Mt1RestApiController api)
        {

            RestRequest request = new RestRequest(_API_MANUAL_TRIGGER_COMPETITOR_UPDATE, Method.POST);

            request.AddParameter("userId", _userId, ParameterType.UrlSegment);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            request.AddParameter("heatId", _heatId, ParameterType.UrlSegment);
            request.AddParameter("competitorId", _competitorId, ParameterType.UrlSegment);
            // The query key is resetRunStatus. bool.ToString sends "True" or "False", capitalised.
            request.AddQueryParameter("resetRunStatus", _resetRunState.ToString());

            // The whole list is serialized as the JSON array body.
            request.AddJsonBody(_dtos);
            var heatRunDtos = api.Execute<List<HeatRunDto>>(request).Data;

            // The null-conditional turns a missing body into null instead of an exception. An
            // empty list also yields null.
            return heatRunDtos?.FirstOrDefault();
        }

        /// <summary>
        /// Awaits the controller's own ExecuteAsync instead of wrapping Execute in Task.Run as the
        /// other commands do.
        /// </summary>
        public async Task<HeatRunDto> ExecuteAsync(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_MANUAL_TRIGGER_COMPETITOR_UPDATE, Method.POST);

            request.AddParameter("userId", _userId, ParameterType.UrlSegment);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            request.AddParameter("heatId", _heatId, ParameterType.UrlSegment);
            request.AddParameter("competitorId", _competitorId, ParameterType.UrlSegment);
            request.AddQueryParameter("resetRunStatus", _resetRunState.ToString());

            request.AddJsonBody(_dtos);
            var heatRunDtos = (await api.ExecuteAsync<List<HeatRunDto>>(request)).Data;

            return heatRunDtos?.FirstOrDefault();
        }

    }
}
