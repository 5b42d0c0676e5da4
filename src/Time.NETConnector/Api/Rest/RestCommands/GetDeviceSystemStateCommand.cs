using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    /// <summary>
    /// Part of the Time.NET System State API. This command will fetch a real time System State of a device.
    /// <para>Requesting this will forcefully fetch a new System State from a timing device which will be then available 
    /// over any publish/subscribe transport as well as internally (through messaging) and externally (through reports and 
    /// the rest API). This data can be used to verify the health of a connected device which is particularly useful for 
    /// Stationary Read Point (SRP) devices.</para>
    /// </summary>
    public class GetDeviceSystemStateCommand : IRestCommand<DeviceDetailDto>
    {
        private static readonly string _API_DEVICES_SYSTEMSTATE = "/melrilor/api/devices/{id}/systemstatus/fetch";

        private string _deviceId;

        /// <summary>
        /// Creates a command to fetch the real time System State of a timing device. This is part of the Time.NET System State API. 
        /// <para>This command will fetch a real time System State of a device. Requesting this will forcefully fetch a new System State 
        /// from a timing device which will be then available over any publish/subscribe transport as well as internally (through messaging)
        /// and externally (through reports and the rest API). This data can be used to verify the health of a connected device which is 
        /// particularly useful for Stationary Read Point (SRP) devices.</para>
        /// </summary>
        /// <param name="deviceId">The unique device id of the device you wish to fetch the system state from",</param>
        public GetDeviceSystemStateCommand(String deviceId)
        {
            this._deviceId = deviceId;
        }

        public Task<DeviceDetailDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public DeviceDetailDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEVICES_SYSTEMSTATE);
            // Fills {id} with the device id. The name must match the placeholder in the route.
            request.AddParameter("id", _deviceId, ParameterType.UrlSegment);

            // POST is needed because the request makes the device produce a new System State
            // rather than reading a stored one. The method is set here because the request was
            // built with the default GET.
            request.Method = Method.POST;

            // The reply is a list, and only the first device detail is returned. An empty list
            // gives null.
            return api.Execute<List<DeviceDetailDto>>(request).Data.FirstOrDefault();
        }
    }
}
