/*
 * Lists the devices belonging to one user. The user id fills the {id} URL segment, and the
 * deserialized list is returned as is, with no filtering or unwrapping. ExecuteAsync runs the
 * blocking Execute on a thread-pool task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetDevicesOwnedByCommand : IRestCommand<IList<DeviceDto>>
    {
        private static readonly string _API_DEVICES_OWNED_BY = "/melrilor/api/user/{id}/devices";

        private string _userId;

        public GetDevicesOwnedByCommand(string userId)
        {
            _userId = userId;
        }

        public Task<IList<DeviceDto>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public IList<DeviceDto> Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEVICES_OWNED_BY);
            request.AddParameter("id", _userId, ParameterType.UrlSegment);
            return api.Execute<List<DeviceDto>>(request).Data;
        }
    }
}
