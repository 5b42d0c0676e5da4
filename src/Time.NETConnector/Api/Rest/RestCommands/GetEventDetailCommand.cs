/*
 * Fetches the full detail of one event, the record that GetHeatsCommand and
 * GetDeviceIdsOfEventCommand build on. Unlike most commands here, ExecuteAsync awaits the
 * controller's own ExecuteAsync instead of wrapping Execute in Task.Run. Because of this, the
 * request is built separately in each of the two methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetEventDetailCommand : IRestCommand<SportEventDetailDto>
    {

        private static readonly string _API_EVENT_DETAIL = "/melrilor/api/events/{id}/detail";

        private string _eventId;

        public GetEventDetailCommand(string eventId)
        {
            _eventId = eventId;
        }

        public async Task<SportEventDetailDto> ExecuteAsync(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_EVENT_DETAIL);
            request.AddParameter("id", _eventId, ParameterType.UrlSegment);
            var result = await api.ExecuteAsync<List<SportEventDetailDto>>(request);
            // The null-conditional turns a missing Data into a null result. An empty list also
            // yields null.
            return result.Data?.FirstOrDefault();
        }

        public SportEventDetailDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_EVENT_DETAIL);
            request.AddParameter("id", _eventId, ParameterType.UrlSegment);
            var result = api.Execute<List<SportEventDetailDto>>(request);
            return result.Data?.FirstOrDefault();
        }
    }
}
