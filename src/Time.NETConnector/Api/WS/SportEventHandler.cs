/*
 * Handles sport event detail updates, subscribing per event id through a topic template with a {0}
 * placeholder.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.WS
{
    public class SportEventHandler : WebsocketHandler<SportEventDetailDto>
    {
        private string _eventTopic = "/topic/sportevents/{0}/update";
        /// <summary>
        /// Matches ids made of letters, digits and hyphens, such as
        /// /topic/sportevents/ab-12/update; the * also accepts an empty id segment.
        /// </summary>
        private Regex _eventRegex = new Regex("^/topic/sportevents/[0-9A-Za-z-]*/update$");

        public SportEventHandler(bool dev, string endpoint = "/devices/websocket") : base(dev, endpoint, true)
        {
        }

        protected override string Topic { get => _eventTopic; set => _eventTopic = value; }
        protected override Regex TopicRegex { get => _eventRegex; set => _eventRegex = value; }

        public override void SubscribeAll(IList<string> ids)
        {
            foreach (string id in ids)
            {
                SubscribeById(id);
            }
        }
    }
}
