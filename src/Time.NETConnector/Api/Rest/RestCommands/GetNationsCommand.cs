/*
 * Retrieves the full list of registered nations with a parameterless GET and returns the
 * deserialized list unchanged. The command holds no state, so one instance can be executed
 * repeatedly. ExecuteAsync runs Execute on a thread-pool task.
 */
using System.Collections.Generic;
using RestSharp;
using System.Threading.Tasks;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetNationsCommand : IRestCommand<List<NationDto>>
    {
        private static readonly string _API_GET_NATIONS = "/melrilor/api/nations/all";

        /// <summary>
        /// Creates a command that requests all registered nations.
        /// </summary>
        public GetNationsCommand() { }

        public Task<List<NationDto>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public List<NationDto> Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_GET_NATIONS);
            return api.Execute<List<NationDto>>(request).Data;
        }
    }
}
