/*
 * Fetches one device by id over REST. Execute puts the stored id into the {id} segment of the
 * devices path, runs the request through the controller expecting a list of DeviceDto, and returns
 * the first entry, or the default value if the list is empty. ExecuteAsync just runs Execute on a
 * thread-pool task.
 */
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Time.NETConnector.Dto.Deployment;

namespace Time.NETConnector.Api.Rest.RestCommands.Deployment
{
    public class GetDeviceCommand : IRestCommand<DeviceDto>
    {
        private static readonly string _API_DEPLOYMENT_DEVICE = "/devices/{id}";

        private string _deviceId;

        public GetDeviceCommand(string deviceId)
        {
            // Trim throws on a null id, so a command cannot be built without one.
            _deviceId = deviceId.Trim();
        }

        public Task<DeviceDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public DeviceDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEPLOYMENT_DEVICE);
            // Add required path param
            request.AddParameter("id", _deviceId, ParameterType.UrlSegment);
            var result = api.Execute<List<DeviceDto>>(request).Data;
            // Return first item
            return result.FirstOrDefault();
        }
    }
}
