using System.Collections.Generic;
using System.Text.RegularExpressions;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.WS
{
    public class TimingPointBalanceHandler : WebsocketHandler<TimingPointBalanceDto>
    {
        private string _tpTopic = "/topic/user/{0}/timingpoints/balance";
        /// <summary>
        /// The id segment may hold letters, digits and hyphens. Because of "*" an empty segment
        /// also matches.
        /// </summary>
        private Regex _tpRegex = new Regex("^/topic/user/[0-9A-Za-z-]*/timingpoints/balance$");

        public TimingPointBalanceHandler(bool dev, string endpoint = "/devices/websocket") : base(dev, endpoint, true)
        {
        }

        protected override string Topic { get => _tpTopic; set => _tpTopic = value; }
        protected override Regex TopicRegex { get => _tpRegex; set => _tpRegex = value; }

        /// <summary>
        /// Ignores the ids and subscribes to nothing.
        /// </summary>
        public override void SubscribeAll(IList<string> ids) { }
    }
}
