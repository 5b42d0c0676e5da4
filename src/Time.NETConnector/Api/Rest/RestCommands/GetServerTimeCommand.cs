/*
 * Reads the server's current time with a parameterless GET. The reply arrives as a list, and only
 * its first entry is returned, or null for an empty list. The command holds no state, so an
 * instance can be reused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetServerTimeCommand : IRestCommand<ServerTimeDto>
    {
        private static readonly string _API_SERVERTIME_NOW = "/melrilor/api/time/now";

        public Task<ServerTimeDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public ServerTimeDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_SERVERTIME_NOW);
            return api.Execute<List<ServerTimeDto>>(request).Data.FirstOrDefault();
        }
    }
}
