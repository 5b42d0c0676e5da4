/*
 * Sends a device deployment as a PUT whose JSON body carries the id, ICCID, type and timing point
 * count given to the constructor, and reduces the reply to a yes/no outcome. ExecuteAsync only
 * runs the blocking Execute on a thread-pool task, so both paths send the same request.
 */
using RestSharp;
using System;
using System.Threading.Tasks;
using Time.NETConnector.Dto.Deployment;
using static Time.NETConnector.Api.Rest.RestCommands.Deployment.Response;

namespace Time.NETConnector.Api.Rest.RestCommands.Deployment
{
    public class DeployCommand : IRestCommand<bool>
    {
        private static readonly string _API_DEPLOYMENT_DEPLOY = "/deploy";

        private string _id;
        private string _iccid;
        private string _type;
        private int _timingPoints;

        public DeployCommand(string id, string iccid, string type, int timingPoints)
        {
            _id = id;
            _iccid = iccid;
            _type = type;
            _timingPoints = timingPoints;
        }

        public Task<bool> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public bool Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_DEPLOYMENT_DEPLOY, Method.PUT);
            request.AddJsonBody(new DeploymentDto()
            {
                Id = _id,
                Iccid = _iccid,
                TimingPoints = _timingPoints,
                Type = _type
            });

            // The body is read as plain Object because only the status is used. GetStatus maps
            // that status, and only Status.OK gives true; every other status gives false.
            var data = api.Execute<Object>(request);
            Status substatuscode = GetStatus(data.Status);

            return substatuscode == Status.OK;

        }
    }
}
