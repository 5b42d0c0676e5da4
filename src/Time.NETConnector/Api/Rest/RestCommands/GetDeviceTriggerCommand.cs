using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    /// <summary>
    /// Reads the triggers of one device channel within a time window, optionally paged.
    /// </summary>
    public class GetDeviceTriggerCommand : IRestCommand<IList<TriggerDto>>
    {
        private static readonly string _API_DEVICE_TRIGGERS = "/melrilor/api/devices/{id}/channel/{channelId}/trigger";

        private string _deviceId;
        private int _channelId;
        private long _timestampFrom;
        private long _timestampTo;
        /// <summary>
        /// These initializers are always replaced by the constructor, which carries the same
        /// defaults.
        /// </summary>
        int _limit = int.MaxValue;
        int _offset = 0;

        /// <summary>
        /// Creates a command to fetch all Triggers of a specific device channel.
        /// </summary>
        /// <param name="deviceId">The unique device id of the requested device.</param>
        /// <param name="channelId">The id of the device channel the triggers are fetched from.</param>
        /// <param name="from">The start timestamp in ms of the trigger search domain.</param>
        /// <param name="to">The end timestamp of the trigger search domain.</param>
        /// <param name="limit">Limitation of entries to fetch for pagination. Useful in combination with the 'offset' parameter to split up large result sets.</param>
        /// <param name="offset">A numeric offset into the result set to start reading.</param>
        public GetDeviceTriggerCommand(string deviceId, int channelId, long from , long to, int limit = int.MaxValue, int offset = 0)
        {
            _deviceId = deviceId;
            _channelId = channelId;
            _timestampFrom = from;
            _timestampTo = to;
            // A limit of int.MaxValue with offset 0 asks for every trigger in the window at once.
            _limit = limit;
            _offset = offset;
        }

        public Task<IList<TriggerDto>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public IList<TriggerDto> Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEVICE_TRIGGERS);
            request.AddParameter("id", _deviceId, ParameterType.UrlSegment);
            request.AddParameter("channelId", _channelId, ParameterType.UrlSegment);
            // Limit and offset page the result. For example, limit 50 with offset 100 reads the
            // third page of 50.
            request.AddParameter("limit", _limit, ParameterType.QueryString);
            request.AddParameter("offset", _offset, ParameterType.QueryString);
            // Both bounds are in milliseconds. A one-minute window, for example, is to = from +
            // 60000.
            request.AddParameter("timestampFrom_ms", _timestampFrom, ParameterType.QueryString);
            request.AddParameter("timestampTo_ms", _timestampTo, ParameterType.QueryString);

            request.Method = Method.GET;

            return api.Execute<List<TriggerDto>>(request).Data;
        }
    }
}
