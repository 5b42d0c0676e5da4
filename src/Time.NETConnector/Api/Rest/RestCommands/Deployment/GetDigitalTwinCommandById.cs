/*
 * Fetches one digital twin by its id, putting the id into the {id} placeholder as a URL segment.
 * The reply is deserialized as a list, and its first element, or null when the list is empty, is
 * returned. ExecuteAsync just runs Execute on a thread-pool task.
 */
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Time.NETConnector.Dto.Deployment;

namespace Time.NETConnector.Api.Rest.RestCommands.Deployment
{
    public class GetDigitalTwinCommandById : IRestCommand<DigitalTwinDto>
    {
        private static readonly string _API_DEPLOYMENT_DIGITALTWIN = "/digitaltwin/{id}";

        private string _id;

        public GetDigitalTwinCommandById(string id)
        {
            _id = id;
        }

        public Task<DigitalTwinDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public DigitalTwinDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEPLOYMENT_DIGITALTWIN);
            request.AddParameter("id", _id, ParameterType.UrlSegment);
            return api.Execute<List<DigitalTwinDto>>(request).Data.FirstOrDefault();
        }
    }
}
