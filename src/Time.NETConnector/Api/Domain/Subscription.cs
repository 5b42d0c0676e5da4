/*
 * Pairs a subscription id with a settable callback that takes a TriggerDto.
 */
using System;
using Time.NETConnector.Dto;

namespace Time.NETConnector.Api.Domain
{
    public class Subscription
    {
        public string SubscriptionId { get; set; }
        public Action<TriggerDto> OnMessageReceived { get; set; }
    }
}
