/*
 * Listens for server-time entities on one fixed topic over the devices websocket endpoint, with
 * automatic reconnection. SubscribeAll ignores the ids and subscribes that single topic, and the
 * regex matches only that exact destination.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.WS
{
    public class ServerTimerHandler : WebsocketHandler<ServerTimeDto>
    {
        private string _serverTimeTopic = "/topic/servertime";
        private Regex _serverTimeRegex = new Regex("^/topic/servertime$");

        public ServerTimerHandler(bool dev, string endpoint = "/devices/websocket") : base(dev, endpoint, true)
        {
        }

        protected override string Topic { get => _serverTimeTopic; set => _serverTimeTopic = value; }
        protected override Regex TopicRegex { get => _serverTimeRegex; set => _serverTimeRegex = value; }

        public override void SubscribeAll(IList<string> ids)
        {
            SubscribeTopic();
        }
    }
}
