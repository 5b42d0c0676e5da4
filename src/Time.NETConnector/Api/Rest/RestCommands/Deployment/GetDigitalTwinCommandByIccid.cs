/*
 * Looks up one digital twin by ICCID with a GET, putting the ICCID into the {iccid} placeholder as
 * a URL segment. The reply is read as a list and its first element is returned, or null when the
 * list is empty. ExecuteAsync wraps the same blocking call in Task.Run.
 */
using RestSharp;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Time.NETConnector.Dto.Deployment;

namespace Time.NETConnector.Api.Rest.RestCommands.Deployment
{
    public class GetDigitalTwinCommandByIccid : IRestCommand<DigitalTwinDto>
    {
        private static readonly string _API_DEPLOYMENT_DIGITALTWIN = "/digitaltwin/assembly/umts/{iccid}";

        private string _iccid;

        public GetDigitalTwinCommandByIccid(string iccid)
        {
            _iccid = iccid;
        }

        public Task<DigitalTwinDto> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public DigitalTwinDto Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEPLOYMENT_DIGITALTWIN);
            request.AddParameter("iccid", _iccid, ParameterType.UrlSegment);
            return api.Execute<List<DigitalTwinDto>>(request).Data.FirstOrDefault();
        }

    }
}
