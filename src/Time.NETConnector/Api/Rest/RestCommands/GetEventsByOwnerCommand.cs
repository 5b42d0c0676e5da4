/*
 * Pages through the events owned by one user. The owner id fills the {id} URL segment, and limit,
 * offset, maxEnd and search are sent on every call, with defaults of 10, 0, 0 and an empty string.
 * The list from the controller is passed back unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetEventsByOwnerCommand : IRestCommand<IList<SportEventDto>>
    {
        private static readonly string _API_EVENTS_BY_OWNER = "/melrilor/api/user/{id}/events";

        private static readonly string _GET_ALL_LIMIT = "limit";
        private static readonly string _GET_ALL_OFFSET = "offset";
        private static readonly string _GET_ALL_MAX_END = "maxEnd";
        private static readonly string _GET_ALL_SEARCH = "search";

        private string _ownerId;

        /// <summary>
        /// The constructor always overwrites these initializers, so the values that actually apply
        /// are the constructor's optional parameter defaults.
        /// </summary>
        private int _limit = 0;
        private int _offset = 0;
        private int _maxEnd = 0;
        private string _search = "";

        public GetEventsByOwnerCommand(string ownerId, int limit = 10, int offset = 0, int maxEnd = 0, string search = "")
        {
            _ownerId = ownerId;
            _limit = limit;
            _offset = offset;
            _maxEnd = maxEnd;
            _search = search;
        }

        public Task<IList<SportEventDto>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public IList<SportEventDto> Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_EVENTS_BY_OWNER);
            request.AddParameter("id", _ownerId, ParameterType.UrlSegment);

            // No parameter type is given and the request keeps RestSharp's default GET method, so
            // these four values go into the query string. An empty search is still sent.
            request.AddParameter(_GET_ALL_LIMIT, _limit);
            request.AddParameter(_GET_ALL_OFFSET, _offset);
            request.AddParameter(_GET_ALL_MAX_END, _maxEnd);
            request.AddParameter(_GET_ALL_SEARCH, _search);

            return api.Execute<List<SportEventDto>>(request).Data;
        }
    }
}
