using System;
using System.Collections.Generic;
using RestSharp;
using System.Threading.Tasks;
using System.Linq;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Rest.RestCommands
{
    /// <summary>
    /// Returns a user's timing point balance as a single int.
    /// </summary>
    public class GetTimingPointsCommand : IRestCommand<Int32>
    {
        private static readonly string _API_TP_BALANCE = "/melrilor/api/users/{id}/timingpoints";

        private string _userId;

        /// <summary>
        /// Creates a command to request the available time point amount of a user.
        /// </summary>
        /// <param name="userId">The user ID of time points to request.</param>
        public GetTimingPointsCommand(string userId)
        {
            _userId = userId;
        }

        public Task<int> ExecuteAsync(Mt1RestApiController api)
        {
            return Task.Run(() => Execute(api));
        }

        public int Execute(Mt1RestApiController api)
        {
            RestRequest request = new RestRequest(_API_TP_BALANCE);
            request.AddParameter("id", _userId, ParameterType.UrlSegment);
            // FirstOrDefault on an int list gives 0 when the list is empty. An empty reply
            // therefore cannot be told apart from a zero balance.
            return api.Execute<List<int>>(request).Data.FirstOrDefault();
        }
    }
}
