/*
 * Fetches the detail record of one device. The device id fills the {id} URL segment, the reply is
 * read as a list, and its first entry is returned, or null if the list is empty. ExecuteAsync runs
 * the same blocking Execute on a thread-pool task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetDeviceDetailCommand : IRestCommand<DeviceDetailDto>
    {
        private static readonly string _API_DEVICE_DETAIL = "/melrilor/api/devices/{id}/detail";

        private string _deviceId;

        public GetDeviceDetailCommand(string deviceId)
        {
            _deviceId = deviceId;
        }

        public Task<DeviceDetailDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public DeviceDetailDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEVICE_DETAIL);
            request.AddParameter("id", _deviceId, ParameterType.UrlSegment);
            return api.Execute<List<DeviceDetailDto>>(request).Data.FirstOrDefault();
        }
    }
}
