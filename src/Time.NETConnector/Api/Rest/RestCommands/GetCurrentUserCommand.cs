/*
 * Requests the current user with a GET that carries no parameters, so any identification of the
 * user comes from the controller itself. The reply is read as a list, and its first entry, or null
 * if the list is empty, is returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetCurrentUserCommand : IRestCommand<UserDto>
    {
        private static readonly string _API_CURRENT_USER = "/melrilor/api/user/current";

        public Task<UserDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public UserDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_CURRENT_USER, Method.GET);
            return api.Execute<List<UserDto>>(request).Data.FirstOrDefault();
        }
    }
}
