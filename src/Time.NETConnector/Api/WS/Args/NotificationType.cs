/*
 * Reads the notification kind from a JSON message body and tells whether a kind is a bulk one.
 */
namespace Time.NETConnector.Api.WS.Args
{
    public enum NotificationType
    {
        ENTITY_UPDATE, ENTITY_ADD, ENTITY_DELETE, BULK_ADD, BULK_DELETE, UNDEFINED
    }

    public static class NotificationTypeMethods
    {
        public static NotificationType GetNotificationType(string body)
        {
            // Parses the body as a JSON object and reads the field named by the DtoHelper
            // constant; a missing field yields null.
            string name = Newtonsoft.Json.Linq.JObject.Parse(body)[Dto.DtoHelper<Dto.IDto>._NOTIFICATION_TYPE]?.ToString();
            NotificationType type;
            // TryParse is case-sensitive, so "entity_add" or a null name falls back to UNDEFINED.
            return System.Enum.TryParse(name, out type) ? type : NotificationType.UNDEFINED;
        }

        public static bool IsBulk(NotificationType type)
        {
            return type == NotificationType.BULK_ADD || type == NotificationType.BULK_DELETE;
        }
    }
}
