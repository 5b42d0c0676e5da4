/*
 * Handles any DTO type whose topic and response-matching pattern are given by the caller, so one
 * class serves topics that have no dedicated handler.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WebSocket4Net;
using Daldemex.TimingUC.Utils;
using Time.NETConnector.Api.Stomp;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.WS
{
    public class GeneralHandler<T> : WebsocketHandler<T>
        where T : Dto.IDto
    {
        public GeneralHandler(string topic, Regex responseMatchRegex, bool dev, string endpoint = "/devices/websocket") : base(dev, endpoint, true)
        {
            Topic = topic;
            TopicRegex = responseMatchRegex;
        }

        protected override string Topic { get; set; }
        protected override Regex TopicRegex { get; set; }

        /// <summary>
        /// Subscribes each id in list order; an empty list subscribes nothing.
        /// </summary>
        public override void SubscribeAll(IList<string> ids)
        {
            foreach (string id in ids)
            {
                SubscribeById(id);
            }
        }
    }
}
