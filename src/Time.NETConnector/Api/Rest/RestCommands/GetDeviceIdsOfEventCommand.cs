/*
 * Collects the ids of the devices in an event's timing setup by reusing GetEventDetailCommand
 * rather than calling an endpoint of its own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    public class GetDeviceIdsOfEventCommand : IRestCommand<IList<string>>
    {
        private string _eventId;

        public GetDeviceIdsOfEventCommand(string eventId)
        {
            _eventId = eventId;
        }

        public Task<IList<string>> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public IList<string> Execute(Mt1RestApiController api)
        {
            // A set removes duplicates when one device feeds several track sections. For example,
            // sections with devices [A, B] and [B] give {A, B}. The order of the returned list
            // comes from the set and need not follow the sections.
            ISet<string> result = new HashSet<string>();

            // This is the synchronous detail fetch, so Execute blocks until the whole event detail
            // has arrived.
            SportEventDetailDto eventDetailDto = new GetEventDetailCommand(_eventId).Execute(api);           
           
            foreach(TimingSetupDto.TrackSectionDto section in eventDetailDto.Setup.Sections)
            {
                foreach(TimingSetupDto.TrackSectionDto.TrackSectionSourcesDto sources in section.Devices)
                {
                    result.Add(sources.DeviceId);
                }
            }

            return result.ToList();
        }
    }
}
