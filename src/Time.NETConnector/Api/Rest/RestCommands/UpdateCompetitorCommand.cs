using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class UpdateCompetitorCommand : IRestCommand<CompetitorDto>
    {
        private static readonly string _API_UPDATE_COMPETITOR = "/melrilor/api/events/{eventId}/competitors/{competitorId}";

        private string _eventId;
        private string _competitorId;
        private int? _startNumber;
        private IDictionary<string, string> _userData;

        /// <summary>
        /// Creates a command to update a competitor of an event.
        /// </summary>
        /// <param name="eventId">The ID of the event the competitor belongs to.</param>
        /// <param name="competitorId">The ID of the competitor to be updated</param>
        /// <param name="startNumber">The start number of the competitor, nullable.</param>
        /// <param name="userData">The optional user data of the competitor. Will be stored if not null.</param>
        public UpdateCompetitorCommand(string eventId, string competitorId, int? startNumber, IDictionary<String, String> userData)
        {
            _eventId = eventId;
            _competitorId = competitorId;
            _startNumber = startNumber;
            _userData = userData;
        }

        public Task<CompetitorDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public CompetitorDto Execute(Mt1RestApiController api)
        {
            // An update is a POST to the competitor's url.
            RestRequest request = new RestRequest(_API_UPDATE_COMPETITOR, Method.POST);
            request.AddParameter("eventId", _eventId, ParameterType.UrlSegment);
            request.AddParameter("competitorId", _competitorId, ParameterType.UrlSegment);

            // Only the start number and the user data are set; the other fields of the create DTO
            // stay at their defaults.
            CompetitorCreateDto competitorCreateDto = new CompetitorCreateDto()
            {
                StartNumber = _startNumber,
                UserData = _userData
            };

            request.AddJsonBody(competitorCreateDto);

            // The service answers with a list; the first competitor is returned, or null when the
            // list is empty.
            var data = api.Execute<List<CompetitorDto>>(request);

            return data.Data.FirstOrDefault();
        }
    }
}
