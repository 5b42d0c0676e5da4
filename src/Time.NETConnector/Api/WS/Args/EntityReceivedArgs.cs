/*
 * Carries one pushed entity, or for a bulk notification the list in Entities, together with its
 * notification type.
 */
using System.Collections.Generic;

namespace Time.NETConnector.Api.WS.Args
{
    public class EntityReceivedArgs<T>
    {
        public T Entity { get; set; }
        public List<T> Entities { get; set; }
        public bool IsBulk { get; set; }
        public NotificationType NotificationType { get; set; }
    }
}
