using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class ManualTriggerUpdateCommand : IRestCommand<List<HeatRunDto>>
    {
        private static readonly string _API_MANUAL_TRIGGER_UPDATE =
            "/melrilor/api/user/{userId}/events/{eventId}/heat/{heatId}/runtimes";

        private string _userId;
        private string _eventId;
        private string _heatId;
        private List<ManualTriggerCompetitorDto> _dtos;

        /// <summary>
        /// Creates a command to update a heat within an event, manually adding or modifying any existing run times
        /// <para>This endpoint should be used when you need specific control over the run time insertion, and you have made the decision to add a time manually.</para>
        /// <para>NOTE: This may cause results to be overwritten if there are runs from any other devices also attempting to generate a valid run time for the competitor.</para>
        /// <para>NOTE: This can be used to update a live heat, but you MUST preload the live run information... otherwise it will just be treated as a preload heat override.</para>
        /// </summary>
        /// <param name="userId">The user ID of the account owner.</param>
        /// <param name="eventId">The event ID to update</param>
        /// <param name="heatId">The heat ID to update</param>
        /// <param name="dtos">The collection of ManualTrigger timing points for the competitors and their split definitions</param>
        public ManualTriggerUpdateCommand(string userId, string eventId, string heatId, List<ManualTriggerCompetitorDto> dtos)
        {
            _userId = userId;
            _eventId = eventId;
            _heatId = heatId;
            _dtos = dtos;
        }

        /// <summary>
        /// Runs the blocking Execute on a thread-pool thread.
        /// </summary>
        public Task<List<HeatRunDto>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public List<HeatRunDto> Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_MANUAL_TRIGGER_UPDATE, Method.POST);

            request.AddParameter("userId", _userId, ParameterType.UrlSegment);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            request.AddParameter("heatId", _heatId, ParameterType.UrlSegment);
            // Fixed to false; callers cannot change it.
            request.AddQueryParameter("resetRunStatus", "false");

            request.AddJsonBody(_dtos);
            
            // The answer is a list of lists, and only the first inner list is returned. It is null
            // when the data is missing or empty, and any further inner lists are dropped.
            return api.Execute<List<List<HeatRunDto>>>(request).Data?.FirstOrDefault();
        }
    }
}
