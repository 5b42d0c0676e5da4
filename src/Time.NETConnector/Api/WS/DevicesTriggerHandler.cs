/*
 * Handles trigger updates for one user's devices: the constructor fixes the topic by putting the
 * user id into its template, and SubscribeAll is not supported.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.WS
{
    public class DevicesTriggerHandler : WebsocketHandler<TriggerDto>
    {
        private string _devicesTriggerTopic = "/topic/user/{userId}/devices/trigger";

        public DevicesTriggerHandler(bool dev, string userId, string endpoint = "/devices/websocket") : base(dev, endpoint, true)
        {
            Topic = _devicesTriggerTopic.Replace("{userId}", userId);
        }

        protected override string Topic { get; set; }
        protected override Regex TopicRegex
        {
            // An empty pattern matches any string, and the setter discards assigned values.
            get { return new Regex(""); }
            set {}
        }

        public override void SubscribeAll(IList<string> ids)
        {
            throw new System.NotSupportedException();
        }
    }
}
