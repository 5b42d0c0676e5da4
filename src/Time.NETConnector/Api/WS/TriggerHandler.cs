using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using WebSocket4Net;
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Dto;
using Time.NETConnector.Api.Stomp;

namespace Time.NETConnector.Api.WS
{
    public class TriggerHandler : WebsocketHandler<TriggerDto>
    {
        /// <summary>
        /// Device ids in the topic must be digits only, so letters or hyphens fail to match.
        /// Because of "*" an empty segment matches.
        /// </summary>
        private Regex _deviceIdTriggerRegex = new Regex("^/topic/device/[0-9]*/trigger$");
        private string _deviceTopic = "/topic/device/{0}/trigger";

        public TriggerHandler(bool dev, string endpoint = "/devices/websocket") : base(dev, endpoint, true)
        {
        }

        protected override string Topic { get => _deviceTopic; set => _deviceTopic = value; }
        protected override Regex TopicRegex { get => _deviceIdTriggerRegex; set => _deviceIdTriggerRegex = value; }

        /// <summary>
        /// Bulk subscription throws here, so devices must be subscribed one id at a time.
        /// </summary>
        public override void SubscribeAll(IList<string> deviceIds)
        {
            throw new System.NotSupportedException();
        }
    }
}
