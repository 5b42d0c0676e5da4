/*
 * Returns the heats of an event by fetching the whole event detail through GetEventDetailCommand
 * and taking its Heats member. This costs a full detail request, and the call blocks while it
 * runs.
 */
using System.Collections.Generic;
using RestSharp;
using System.Threading.Tasks;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetHeatsCommand : IRestCommand<IList<HeatDto>>
    {
        private string _eventId;

        public GetHeatsCommand(string eventId)
        {
            _eventId = eventId;
        }

        public Task<IList<HeatDto>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public IList<HeatDto> Execute(Mt1RestApiController api)
        {
            return new GetEventDetailCommand(_eventId).Execute(api).Heats;
        }
    }
}
